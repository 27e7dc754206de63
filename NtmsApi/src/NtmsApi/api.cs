/*
 * Declares the option values the NTMS create calls take as ints, and an interface for objects that
 * carry the Removable Storage size-and-type header plus a GUID, name and description.
 */
using System;
using System.Runtime.InteropServices;


namespace NtmsApi
{
    public enum NtmsCreateOptions : int
    {
        NTMS_OPEN_EXISTING = 1,
        NTMS_CREATE_NEW = 2,
        NTMS_OPEN_ALWAYS = 3
    }
    
    public enum NtmsCreateNtmsMediaOptions : int
    {
        NTMS_ERROR_ON_DUPLICATE = 1
    }
    
    public interface IBaseObject
    {
        // Common header of Removeable Storage objects
        int Size { get; set; }
        int Type { get; set; }

        // Common info for NTMS objects
        Guid ObjectGuid { get; set; }
        string Name { get; set; }
        string Description { get; set; }
    }
}
