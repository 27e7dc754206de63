/*
 * Wraps the Removable Storage functions in NtmsApi.dll around one session handle. The constructor
 * opens a session to a named host, retrying while the service reports it is not ready, and Dispose
 * closes it. EnumerateNtmsObject lists the GUIDs of one object kind inside a container and grows
 * its buffer until the list fits. The array overloads then fetch each object's info struct one by
 * one through GetNtmsObjectInformation. Every wrapper passes the handle opened in the constructor,
 * so calls only make sense while IsSessionValid holds. Wrappers return Win32-style codes; only
 * session opening records them in LastError and LastErrorText.
 */
using System;
using System.Runtime.InteropServices;

namespace NtmsApi
{
    using SessionHandle = System.IntPtr;

    class RsmApi : IDisposable
    {
        #region Constants

        /// <summary>
        /// IsSessionValid compares the handle's integer value against this as well as against zero;
        /// NO_ERROR and ERROR_SUCCESS are both 0, so the code uses them interchangeably.
        /// </summary>
        public static readonly int INVALID_HANDLE_VALUE = -1;
        public static readonly int NO_ERROR = 0;

        // -------------    Grouped Codes    -------------
        //
        // System Error Codes (0-499)
        //
        // -------------    Actual Code    -------------
        public static readonly int ERROR_SUCCESS = 0;
        /// <summary>
        /// The constructor retries the session open only when it fails with this code; any other
        /// failure ends the loop at once.
        /// </summary>
        public static readonly int ERROR_NOT_READY = 21;
        public static readonly int ERROR_INVALID_PARAMETER = 87;
        /// <summary>
        /// The native enumeration returns this when the GUID buffer is too small, which drives the
        /// resize loop in EnumerateNtmsObject.
        /// </summary>
        public static readonly int ERROR_INSUFFICIENT_BUFFER = 122;
        // -------------    Grouped Codes    -------------
        //
        // NTMS Errors (4300 through 4699)
        //
        // -------------    Actual Code    -------------
        public static readonly int ERROR_INVALID_MEDIA = 4300;
        public static readonly int ERROR_INVALID_LIBRARY = 4301;
        public static readonly int ERROR_INVALID_MEDIA_POOL = 4302;
        public static readonly int ERROR_DRIVE_MEDIA_MISMATCH = 4303;
        public static readonly int ERROR_MEDIA_OFFLINE = 4304;
        public static readonly int ERROR_LIBRARY_OFFLINE = 4305;
        public static readonly int ERROR_EMPTY = 4306;
        public static readonly int ERROR_NOT_EMPTY = 4307;
        public static readonly int ERROR_MEDIA_UNAVAILABLE = 4308;
        public static readonly int ERROR_RESOURCE_DISABLED = 4309;
        public static readonly int ERROR_INVALID_CLEANER = 4310;
        public static readonly int ERROR_UNABLE_TO_CLEAN = 4311;
        public static readonly int ERROR_OBJECT_NOT_FOUND = 4312;
        public static readonly int ERROR_DATABASE_FAILURE = 4313;
        public static readonly int ERROR_DATABASE_FULL = 4314;
        public static readonly int ERROR_MEDIA_INCOMPATIBLE = 4315;
        public static readonly int ERROR_RESOURCE_NOT_PRESENT = 4316;
        public static readonly int ERROR_INVALID_OPERATION = 4317;
        public static readonly int ERROR_MEDIA_NOT_AVAILABLE = 4318;
        public static readonly int ERROR_DEVICE_NOT_AVAILABLE = 4319;
        public static readonly int ERROR_REQUEST_REFUSED = 4320;
        public static readonly int ERROR_INVALID_DRIVE_OBJECT = 4321;

        #region Private fields

        /// <summary>
        /// Counts total open attempts, not extra ones: with the do-while and --retryCount &gt; 0,
        /// the count goes 3→2→1→0 and OpenNtmsSession is called at most three times.
        /// </summary>
        private static readonly int MaxApiRetryNum = 3; 

        #endregion
        #endregion

        #region Private Members

        /// <summary>
        /// Set only after a successful open and cleared again by reset, so it is null while no
        /// session is held.
        /// </summary>
        private string m_server;

        public string Hostname
        {
            get { return m_server; }
        }
        private string m_application;
        /// <summary>
        /// Zero means no session; this handle is passed to every native call below.
        /// </summary>
        private SessionHandle m_sessionHandle = IntPtr.Zero;
        private string m_lastErrorText;

        public string LastErrorText
        {
            get { return m_lastErrorText; }
        }
        /// <summary>
        /// Only the constructor updates this; the query and create wrappers return their codes
        /// without storing them.
        /// </summary>
        private int m_lastError = RsmApi.NO_ERROR ;

        public int LastError
        {
            get { return m_lastError; }
        }

        public bool IsSessionValid
        {
            // A handle counts as valid only when it is neither zero nor equal to
            // INVALID_HANDLE_VALUE (-1).
            get { return ((m_sessionHandle != IntPtr.Zero) && (m_sessionHandle.ToInt32() != RsmApi.INVALID_HANDLE_VALUE)); }
        }
        #endregion

        #region DLL Wrappers

        /// <summary>
        /// This function establishes a connection with Removable Storage (RSM)
        /// on the given computer system. 
        /// After a successful completion of this function call, it returns a
        /// session handle to the caller.
        /// 
        /// This session handle needs to be passed to all subsequent function
        /// calls, and needs to be closed once the session with the RSM is e
        /// xpicitly closed or when the application is unloaded.
        /// It reports failure through the handle and not through a return code, so the error is
        /// the one the runtime captured right after the call.
        /// </summary>
        [DllImport("NtmsApi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static private extern SessionHandle OpenNtmsSession(string server, string application, int dwOptions);

        /// <summary>
        /// reset ignores this return code.
        /// </summary>
        [DllImport("NtmsApi.dll", SetLastError = true)]
        static private extern int CloseNtmsSession(SessionHandle hSession);

        /// <summary>
        /// lpdwListSize is in/out: it carries the number of GUIDs the buffer holds, 16 bytes each,
        /// and comes back with the number available.
        /// </summary>
        [DllImport("NtmsApi.dll", SetLastError = false)]
        static private extern int EnumerateNtmsObject(SessionHandle hSession, ref Guid lpContainerId, [MarshalAs(UnmanagedType.LPArray)] byte[] lpGuidByte, ref int lpdwListSize, int dwType, int dwOptions);
        /// <summary>
        /// Passing the int 0 where the container pointer goes sends a null container, which the
        /// wrapper uses for Guid.Empty to enumerate at the top level.
        /// </summary>
        [DllImport("NtmsApi.dll", SetLastError = false)]
        static private extern int EnumerateNtmsObject(SessionHandle hSession, int aNull, [MarshalAs(UnmanagedType.LPArray)] byte[] lpGuidByte, ref int lpdwListSize, int dwType, int dwOptions);

        /// <summary>
        /// There is one overload per info struct; the struct's Common.Size and Common.Type, set by
        /// the callers below, tell the native side which object kind to fill in.
        /// </summary>
        [DllImport("NtmsApi.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        static private extern int GetNtmsObjectInformation(SessionHandle hSession, ref Guid objectId, ref LogicalMediumInfo lpInfo);
        [DllImport("NtmsApi.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        static private extern int GetNtmsObjectInformation(SessionHandle hSession, ref Guid objectId, ref MediaPoolInfo lpInfo);
        [DllImport("NtmsApi.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        static private extern int GetNtmsObjectInformation(SessionHandle hSession, ref Guid objectId, ref MediaTypeInfo lpInfo);
        [DllImport("NtmsApi.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        static private extern int GetNtmsObjectInformation(SessionHandle hSession, ref Guid objectId, ref PartitionInfo lpInfo);
        [DllImport("NtmsApi.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        static private extern int GetNtmsObjectInformation(SessionHandle hSession, ref Guid objectId, ref PhysicalMediumInfo lpInfo);
        
        /// <summary>
        /// The wrapper always passes IntPtr.Zero for the security attributes; the new pool's id is
        /// written back through lpPoolId.
        /// </summary>
        [DllImport("NtmsApi.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        static private extern int CreateNtmsMediaPool(SessionHandle hSession, string lpPoolName, ref Guid lpMediaType, int dwAction, IntPtr lpSecurityAttributes, ref Guid lpPoolId);

        /// <summary>
        /// Both structs go by ref so the native call can write back into them.
        /// </summary>
        [DllImport("NtmsApi.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        static private extern int CreateNtmsMedia(SessionHandle hSession, ref PhysicalMediumInfo lpPhysicalMedium, ref PartitionInfo lpPartition, int dwOptions);

        /// <summary>
        /// Takes the id of a logical medium, not a physical one.
        /// </summary>
        [DllImport("NtmsApi.dll", SetLastError = false)]
        static private extern int SetNtmsMediaComplete(SessionHandle hSession, ref Guid lpMediaId);


        #endregion

        public RsmApi(string server, string application)
        {
            // The handle is still zero here, so reset closes nothing and only clears the server
            // and application names.
            reset();
            
            int retryCount = MaxApiRetryNum;
            do
            {
                // Options are always 0. On failure the handle is either zero or -1, which the else
                // branch tells apart from a real session.
                m_sessionHandle = NtmsApi.RsmApi.OpenNtmsSession(server, application, 0);

                if (this.IsSessionValid)
                {
                    this.m_server = server;
                    this.m_application = application;
                    m_lastError = RsmApi.NO_ERROR;
                    m_lastErrorText = null;
                }
                else
                {
                    // Forcing zero keeps a failed -1 handle out of the CloseNtmsSession call in
                    // reset.
                    m_sessionHandle = IntPtr.Zero;
                    // This reads the error from OpenNtmsSession because that import sets
                    // SetLastError = true.
                    m_lastError = Marshal.GetLastWin32Error();
                    m_lastErrorText = "Failed to open NTMS session, host = " + server + ", WinError = " + this.LastError.ToString();
                }
            } while (--retryCount > 0 && RsmApi.ERROR_NOT_READY == this.LastError);
        }

        /// <summary>
        /// There is no finalizer, so the session stays open until Dispose runs. A second call finds
        /// the handle zero and does nothing.
        /// </summary>
        public void Dispose()
        {
            reset();
        }

        /// <summary>
        /// Closes the session only when a handle is held, and clears the handle so that it is
        /// closed once.
        /// </summary>
        private void reset()
        {
            if (m_sessionHandle != IntPtr.Zero)
                NtmsApi.RsmApi.CloseNtmsSession(m_sessionHandle);
            m_sessionHandle = IntPtr.Zero;

            // Clearing the names together with the handle leaves Hostname null after Dispose.
            m_server = null;
            m_application = null;
        }


        /// <summary>
        /// Starts with a count of 0 and an empty buffer, so the first native call normally reports
        /// the size needed. For example, with 3 pools the first call returns 122 and sets guidCount
        /// to 3, the buffer becomes 48 bytes, and the second call fills it and returns 0.
        /// </summary>
        public int EnumerateNtmsObject(Guid container, out Guid[] objectIds, NtmsObjectType objectType, int dwOptions)
        {
            int guidCount = 0;
            byte[] bytes = new byte[16 * guidCount];
            int rc = RsmApi.NO_ERROR;

            do
            {
                // Guid.Empty selects the overload that passes a null container.
                if (container == Guid.Empty)
                    rc = NtmsApi.RsmApi.EnumerateNtmsObject(m_sessionHandle, 0, bytes, ref guidCount, (int)objectType, dwOptions);
                else
                    rc = NtmsApi.RsmApi.EnumerateNtmsObject(m_sessionHandle, ref container, bytes, ref guidCount, (int)objectType, dwOptions);
                
                // guidCount now holds the number the native side asked for, so the buffer is
                // regrown to exactly that many GUIDs.
                if (rc == RsmApi.ERROR_INSUFFICIENT_BUFFER)
                    bytes = new byte[16 * guidCount];
            } while (rc == RsmApi.ERROR_INSUFFICIENT_BUFFER);

            // The array is built from guidCount whatever rc is, so callers must check the returned
            // code before trusting the ids.
            objectIds = new Guid[guidCount];

            for (int i = 0; i < guidCount; ++i)
            {
                byte[] guidByte = new byte[16];
                // This copies the i-th 16-byte slice; for example, i = 1 copies bytes 16 through
                // 31 into guidByte[0..15].
                for (int j = i * 16; j < (i + 1) * 16; ++j)
                    guidByte[j - i * 16] = bytes[j];
                objectIds[i] = new Guid(guidByte);
            }
            return rc;
        }

        /// <summary>
        /// Enumerates the pools directly under the container (top level for Guid.Empty), then
        /// fetches each one. On the first fetch error it returns that code at once, leaving later
        /// entries as fresh default structs.
        /// </summary>
        public int GetMediaPoolInformation(Guid container, out MediaPoolInfo[] info)
        {
            Guid[] objectIds;
            int rc = this.EnumerateNtmsObject(container, out objectIds, NtmsObjectType.NTMS_MEDIA_POOL, 0);
            if (rc != RsmApi.NO_ERROR)
            {
                info = null;
                return rc;
            }
            info = new MediaPoolInfo[objectIds.Length];
            for (int i = 0; i < objectIds.Length; ++i)
            {
                info[i] = new MediaPoolInfo();
                rc = GetMediaPoolInformation(objectIds[i], ref info[i]);
                if (rc != RsmApi.NO_ERROR)
                    return rc;
            }
            return rc;
        }

        /// <summary>
        /// Follows the same enumerate-then-fetch pattern for media types; Guid.Empty lists every
        /// type the session can see.
        /// </summary>
        public int GetMediaTypeInformation(Guid container, out MediaTypeInfo[] info)
        {
            Guid[] objectIds;
            int rc = this.EnumerateNtmsObject(container, out objectIds, NtmsObjectType.NTMS_MEDIA_TYPE, 0);
            if (rc != RsmApi.NO_ERROR)
            {
                info = null;
                return rc;
            }
            info = new MediaTypeInfo[objectIds.Length];
            for (int i = 0; i < objectIds.Length; ++i)
            {
                info[i] = new MediaTypeInfo();
                rc = GetMediaTypeInformation(objectIds[i], ref info[i]);
                if (rc != RsmApi.NO_ERROR)
                    return rc;
            }
            return rc;
        }

        /// <summary>
        /// Here the container is the object whose partitions are listed; the copy code passes a
        /// physical medium's GUID and expects exactly one partition back.
        /// </summary>
        public int GetPartitionInformation(Guid container, out PartitionInfo[] info)
        {
            Guid[] objectIds;
            int rc = this.EnumerateNtmsObject(container, out objectIds, NtmsObjectType.NTMS_PARTITION, 0);
            if (rc != RsmApi.NO_ERROR)
            {
                info = null;
                return rc;
            }
            info = new PartitionInfo[objectIds.Length];
            for (int i = 0; i < objectIds.Length; ++i)
            {
                info[i] = new PartitionInfo();
                rc = GetPartitionInformation(objectIds[i], ref info[i]);
                if (rc != RsmApi.NO_ERROR)
                    return rc;
            }
            return rc;
        }

        /// <summary>
        /// Lists the physical media in a container such as a pool, filling each entry through
        /// GetPhysicalMediumInformation.
        /// </summary>
        public int GetPhysicalMediaInformation(Guid container, out PhysicalMediumInfo[] info)
        {
            Guid[] objectIds;
            int rc = this.EnumerateNtmsObject(container, out objectIds, NtmsObjectType.NTMS_PHYSICAL_MEDIA, 0);
            if (rc != RsmApi.NO_ERROR)
            {
                info = null;
                return rc;
            }
            info = new PhysicalMediumInfo[objectIds.Length];
            for (int i = 0; i < objectIds.Length; ++i)
            {
                info[i] = new PhysicalMediumInfo();
                rc = GetPhysicalMediumInformation(objectIds[i], ref info[i]);
                if (rc != RsmApi.NO_ERROR)
                    return rc;
            }
            return rc;
        }

        public int GetLogicalMediumInformation(Guid objectId, ref LogicalMediumInfo info)
        {
            // Every single-object fetch stamps the same Size value and its own object Type into
            // the header before the call, and the native side reads both from it.
            info.Common.Size = 1408;
            info.Common.Type = (int)NtmsObjectType.NTMS_LOGICAL_MEDIA;
            return GetNtmsObjectInformation(m_sessionHandle, ref objectId, ref info);

        }

        public int GetMediaPoolInformation(Guid objectId, ref MediaPoolInfo info)
        {
            info.Common.Size = 1408;
            info.Common.Type = (int)NtmsObjectType.NTMS_MEDIA_POOL;
            return GetNtmsObjectInformation(m_sessionHandle, ref objectId, ref info);
        }

        public int GetMediaTypeInformation(Guid objectId, ref MediaTypeInfo info)
        {
            info.Common.Size = 1408;
            info.Common.Type = (int)NtmsObjectType.NTMS_MEDIA_TYPE;
            return GetNtmsObjectInformation(m_sessionHandle, ref objectId, ref info);
        }

        public int GetPartitionInformation(Guid objectId, ref PartitionInfo info)
        {
            info.Common.Size = 1408;
            info.Common.Type = (int)NtmsObjectType.NTMS_PARTITION;
            return GetNtmsObjectInformation(m_sessionHandle, ref objectId, ref info);
        }

        public int GetPhysicalMediumInformation(Guid objectId, ref PhysicalMediumInfo info)
        {
            info.Common.Size = 1408;
            info.Common.Type = (int)NtmsObjectType.NTMS_PHYSICAL_MEDIA;
            return GetNtmsObjectInformation(m_sessionHandle, ref objectId, ref info);
        }

        /// <summary>
        /// poolId starts empty and is filled through the ref argument only when the native call
        /// creates or opens a pool.
        /// </summary>
        public int CreateNtmsMediaPool(string poolName, Guid mediaType, NtmsCreateOptions action, out Guid poolId)
        {
            poolId = new Guid();
            return NtmsApi.RsmApi.CreateNtmsMediaPool(m_sessionHandle, poolName, ref mediaType, (int)action, IntPtr.Zero, ref poolId);
        }

        public int CreateNtmsMedia(ref PhysicalMediumInfo physicalMediumInfo, ref PartitionInfo partitionInfo, NtmsCreateNtmsMediaOptions options)
        {
            // The options value is passed as its int value.
            return NtmsApi.RsmApi.CreateNtmsMedia(m_sessionHandle, ref physicalMediumInfo, ref partitionInfo, (int)options);
        }

        public int SetNtmsMediaComplete(ref Guid lpMediaId)
        {
            // lpMediaId is passed by ref to the native call.
            return NtmsApi.RsmApi.SetNtmsMediaComplete(m_sessionHandle, ref lpMediaId);
        }

    }
}
