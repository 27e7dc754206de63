/*
 * Declares the managed mirrors of the NTMS object-type, pool-type and partition-state codes and of
 * the information structures used in NTMS queries. Every information struct starts with the same
 * ObjectInformation header. Each one exposes Size, Type, GUID, name and description as IBaseObject
 * properties that read and write that header, so generic code can set Size and Type before a query
 * and read the identity afterwards without knowing the concrete struct. Each struct is laid out
 * sequentially with Unicode strings and pinned to the same 1408-byte marshaled size.
 */
using System;
using System.Runtime.InteropServices;


namespace NtmsApi
{
    /// <summary>
    /// Passed as dwType to EnumerateNtmsObject and in every information header.
    /// </summary>
    public enum NtmsObjectType : int
    {
        /// <summary>
        /// These are the raw integers written into ObjectInformation.Type, and only these five
        /// object kinds have a member here.
        /// </summary>
        NTMS_LOGICAL_MEDIA = 11,
        NTMS_MEDIA_POOL = 12,
        NTMS_MEDIA_TYPE = 13,
        NTMS_PARTITION = 14,
        NTMS_PHYSICAL_MEDIA = 15
    }

    public enum NtmsMediaPoolType : int
    {
        /// <summary>
        /// Only the backup value is named. A PoolType can hold any int, such as the 3 the tests
        /// give an import pool, and casting it to this enum keeps the unnamed value instead of
        /// failing.
        /// </summary>
        NTMS_BACKUP = 1000
    }

    public enum NtmsPartitionState : int
    {
        /// <summary>
        /// The values are sparse (1, 5, 6, 8). A State outside them still converts to this enum as
        /// an unnamed value, so a switch over it needs a default.
        /// </summary>
        NTMS_PARTSTATE_NON_PART = 1,
        NTMS_PARTSTATE_ALLOCATED = 5,
        NTMS_PARTSTATE_FULL = 6,
        NTMS_PARTSTATE_IMPORTED = 8
    }

    /// <summary>
    /// Common header of every information structure; Size and Type must be set before a query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ObjectInformation
    {
        public int Size;
        public int Type;
        /// <summary>
        /// Eight 16-bit fields give the layout of a Win32 SYSTEMTIME (year, month, weekday, day,
        /// hour, minute, second, millisecond), and the marshaler copies exactly eight elements.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public short[] Created;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public short[] Modified;
        public Guid ObjectGuid;
        public int Enabled;
        public int OperationalState;
        /// <summary>
        /// Under CharSet.Unicode, ByValTStr reserves 64 UTF-16 characters (128 bytes) inline. A
        /// longer managed string is cut to 63 characters plus the terminator when it is marshaled
        /// out.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Name;
        /// <summary>
        /// 127 characters take 254 bytes, which is not a multiple of four, so sequential layout
        /// pads the end of the header before the next struct's int field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 127)]
        public string Description;
    }

    /// <summary>
    /// Size = 1408 fixes the marshaled size of every information struct to the same value whatever
    /// its fields, so one buffer size fits any of them. The fields fill only the front of that
    /// block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 1408)]
    public struct MediaPoolInfo : IBaseObject
    {
        public ObjectInformation Common;
        public int PoolType;
        public Guid MediaType;
        public Guid Parent;
        public int AllocationPolicy;
        public int DeallocationPolicy;
        public int dwMaxAllocates;
        public int dwNumberOfPhysicalMedia;
        public int dwNumberOfLogicalMedia;
        public int dwNumberOfMediaPools;

        /// <summary>
        /// These properties copy through Common. Called on a struct held in an IBaseObject
        /// variable, they change the boxed copy and not the caller's original struct.
        /// </summary>
        public int Size { get { return Common.Size; } set { Common.Size = value; } }
        public int Type { get { return Common.Type; } set { Common.Type = value; } }
        public Guid ObjectGuid { get { return Common.ObjectGuid; } set { Common.ObjectGuid = value; } }
        public string Name { get { return Common.Name; } set { Common.Name = value; } }
        public string Description { get { return Common.Description; } set { Common.Description = value; } }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 1408)]
    public struct MediaTypeInfo : IBaseObject
    {
        public ObjectInformation Common;
        public int MediaType;
        public int NumberOfSides;
        public int ReadWriteCharacteristics;
        public int DeviceType;

        public int Size { get { return Common.Size; } set { Common.Size = value; } }
        public int Type { get { return Common.Type; } set { Common.Type = value; } }
        public Guid ObjectGuid { get { return Common.ObjectGuid; } set { Common.ObjectGuid = value; } }
        public string Name { get { return Common.Name; } set { Common.Name = value; } }
        public string Description { get { return Common.Description; } set { Common.Description = value; } }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 1408)]
    public struct PhysicalMediumInfo : IBaseObject
    {
        public ObjectInformation Common;
        public Guid CurrentLibrary;
        public Guid MediaPool;
        public Guid Location;
        public int LocationType;
        public Guid MediaType;
        public Guid HomeSlot;
        /// <summary>
        /// The barcode and sequence number are fixed inline Unicode buffers of 64 and 32
        /// characters, with the same truncation as Name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szBarCode;
        public int BarCodeState;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szSequenceNumber;
        public int MediaState;
        public int dwNumberOfPartitions;
        public int dwMediaTypeCode;
        public int dwDensityCode;
        public Guid MountedPartition;

        public int Size { get { return Common.Size; } set { Common.Size = value; } }
        public int Type { get { return Common.Type; } set { Common.Type = value; } }
        public Guid ObjectGuid { get { return Common.ObjectGuid; } set { Common.ObjectGuid = value; } }
        public string Name { get { return Common.Name; } set { Common.Name = value; } }
        public string Description { get { return Common.Description; } set { Common.Description = value; } }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 1408)]
    public struct PartitionInfo : IBaseObject
    {
        public ObjectInformation Common;
        public Guid PhysicalMedia;
        public Guid LogicalMedia;
        public int State;
        /// <summary>
        /// A 16-bit Side followed by an int leaves two bytes of padding under sequential layout, so
        /// Side must stay a short to keep the offsets that follow.
        /// </summary>
        public short Side;
        public int dwOmidLabelIdLength;
        /// <summary>
        /// This array is fixed at 255 bytes inline. The int before it holds a separate length
        /// value, so the array's own length does not tell how much of it is meaningful.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
        public byte[] OmidLabelId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szOmidLabelType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szOmidLabelInfo;

        public int Size { get { return Common.Size; } set { Common.Size = value; } }
        public int Type { get { return Common.Type; } set { Common.Type = value; } }
        public Guid ObjectGuid { get { return Common.ObjectGuid; } set { Common.ObjectGuid = value; } }
        public string Name { get { return Common.Name; } set { Common.Name = value; } }
        public string Description { get { return Common.Description; } set { Common.Description = value; } }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 1408)]
    public struct LogicalMediumInfo : IBaseObject
    {
        /// <summary>
        /// Only the header is mapped, but the 1408-byte Size still gives this struct a buffer as
        /// large as the others.
        /// </summary>
        public ObjectInformation Common;

        public int Size { get { return Common.Size; } set { Common.Size = value; } }
        public int Type { get { return Common.Type; } set { Common.Type = value; } }
        public Guid ObjectGuid { get { return Common.ObjectGuid; } set { Common.ObjectGuid = value; } }
        public string Name { get { return Common.Name; } set { Common.Name = value; } }
        public string Description { get { return Common.Description; } set { Common.Description = value; } }
    }
}
