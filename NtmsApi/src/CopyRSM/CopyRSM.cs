using System;
using System.Collections.Generic;
using System.IO;

namespace CopyRSM
{
    using NtmsApi;

    public class CopyRSM : IDisposable
    {
        private RsmApi m_src;
        private RsmApi m_dest;

        private string m_lastErrorText;

        public string LastErrorText
        {
            get { return m_lastErrorText; }
        }

        private int m_lastError = NtmsApi.RsmApi.NO_ERROR;

        public int LastError
        {
            get { return m_lastError; }
        }

        private MediaTypeInfo[] m_srcMediaTypes;
        private MediaTypeInfo[] m_destMediaTypes;

        // src RSM (slave RSM from source host) 
        // dest RSM (slave RSM from destination host)
        public CopyRSM(string sourceHost, string destinationHost)
        {
            // Each session gets an application name that names the peer host. If the source fails,
            // the destination is never opened, and LastError holds the first failure.
            m_src = new RsmApi(sourceHost, "SlaveRSM to " + destinationHost);
            if (!m_src.IsSessionValid)
            {
                m_lastError = m_src.LastError;
                m_lastErrorText = m_src.LastErrorText;
                return;
            }

            m_dest = new RsmApi(destinationHost, "SlaveRSM from " + sourceHost);
            if (!m_dest.IsSessionValid)
            {
                m_lastError = m_dest.LastError;
                m_lastErrorText = m_dest.LastErrorText;
            }
        }

        /// <summary>
        /// 0 is quiet, 1 is normal and 2 is verbose. Setting any of these flags to false leaves the
        /// level as it was.
        /// </summary>
        short m_logLevel = 1;

        public bool LogQuiet
        {
            get { return m_logLevel == 0; }
            set { if (value) m_logLevel = 0; }
        }

        public bool LogNormal
        {
            get { return m_logLevel == 1; }
            set { if (value) m_logLevel = 1; }
        }

        public bool LogVerbose
        {
            get { return m_logLevel == 2; }
            set { if (value) m_logLevel = 2; }
        }

        /// <summary>
        /// True only when both sessions are open; copyMediaPools refuses to run otherwise.
        /// </summary>
        public bool IsInitialized
        {
            get { return (m_src != null)
                              && m_src.IsSessionValid
                              && m_dest != null
                              && m_dest.IsSessionValid; }
        }

        public void Dispose()
        {
            if (m_src != null)
                m_src.Dispose();
            m_src = null;
            if (m_dest != null)
                m_dest.Dispose();
            m_dest = null;
        }

        /// <summary>
        /// Lists pools for both hosts; a host whose session is not open is listed as invalid.
        /// </summary>
        public string[] showPools()
        {
            List<string> results = new List<string>();

            results.Add("Source");
            if (m_src != null && m_src.IsSessionValid)
                results.AddRange(outputPoolInfo(m_src));
            else
                results.Add("<invalid>");

            results.Add("Destination");
            if (m_dest != null && m_dest.IsSessionValid)
                results.AddRange(outputPoolInfo(m_dest));
            else
                results.Add("<invalid>");

            return results.ToArray();
        }

        private string[] outputPoolInfo(RsmApi rsm)
        {
            // This listing starts its paths with a leading space, while the copy starts them at a
            // bare backslash.
            return outputPoolInfo(rsm, Guid.Empty, " \\");
        }

        /// <summary>
        /// Walks the pool tree depth first, recursing only into pools that report sub-pools. Only
        /// open sessions are walked; a level whose pools can't be read is listed as invalid.
        /// </summary>
        private string[] outputPoolInfo(RsmApi rsm, Guid container, string parentPath)
        {
            MediaPoolInfo[] mediaPoolInfo;
            if (rsm.GetMediaPoolInformation(container, out mediaPoolInfo) != RsmApi.NO_ERROR)
                return new string[] { "<invalid>" };

            List<string> results = new List<string>();
            foreach (MediaPoolInfo mpi in mediaPoolInfo)
            {
                string path = Path.Combine(parentPath, mpi.Name);
                string text = " pool = " + path + ", " + mpi.Description;
                if (LogVerbose)
                    text = text + ", " + mpi.PoolType + ", " + mpi.dwNumberOfMediaPools + ", " + mpi.dwNumberOfPhysicalMedia;
                results.Add(text);

                if (mpi.dwNumberOfMediaPools > 0)
                {
                    results.AddRange(outputPoolInfo(rsm, mpi.ObjectGuid, path));
                }
            }

            return results.ToArray();
        }

        public string[] copyMediaPools()
        {
            if (!IsInitialized)
                return new string[] { LastErrorText };
            
            return copyMediaPools("\\", Guid.Empty, "\\", Guid.Empty);
        }

        /// <summary>
        /// Recursive copy of one pool level. Only backup pools are handled. A destination pool is
        /// matched to a source pool by name, and it is created only when missing and the source
        /// holds sub-pools or media. Errors for one pool are logged and that pool is skipped;
        /// errors reading either level end this level.
        /// </summary>
        private string[] copyMediaPools(string srcPath, Guid containerPoolSrc, string destPath, Guid containerPoolDest)
        {
            // copy only pools which do belong to backup pools. For the backup pool media, we
            // need to clone the barcodes
            List<string> status = new List<string>();

            MediaPoolInfo[] source;
            int rc = m_src.GetMediaPoolInformation(containerPoolSrc, out source);
            if (rc != NtmsApi.RsmApi.NO_ERROR)
            {
                m_lastError = rc;
                m_lastErrorText = "Get source pool info, pool = " + srcPath + ", API = " + m_src.LastErrorText;
                status.Add(this.LastErrorText + ", rc = " + rc.ToString());
                return status.ToArray();
            }

            MediaPoolInfo[] dest;
            rc = m_dest.GetMediaPoolInformation(containerPoolDest, out dest);
            if (rc != NtmsApi.RsmApi.NO_ERROR)
            {
                m_lastError = rc;
                m_lastErrorText = "Get destination pool info, pool = " + destPath + ", API = " + m_dest.LastErrorText;
                status.Add(this.LastErrorText + ", rc = " + rc.ToString());
                return status.ToArray();
            }

            // Only copy 1000-type tapes/media
            foreach (MediaPoolInfo sourcePoolInfo in source)
            {
                if (sourcePoolInfo.PoolType != (int)NtmsMediaPoolType.NTMS_BACKUP)
                    continue;

                // A zeroed Type marks "no same-named pool at the destination"; the checks below
                // rely on it.
                MediaPoolInfo destinationPoolInfo = new MediaPoolInfo() { Size = 0, Type = 0 };

                foreach (MediaPoolInfo destinationPoolInfoCandidate in dest)
                {
                    // Name comparison is exact and case-sensitive, and the first match wins.
                    if (sourcePoolInfo.Name == destinationPoolInfoCandidate.Name)
                    {
                        destinationPoolInfo = destinationPoolInfoCandidate;
                        break;
                    }
                }

                // Setup pool containing pools and/or media

                // Two major cases with several sub-cases
                //      1 - No destination pool or media
                //      1a - No sub-pool or media in source
                //      1b - No destination pool but the source has things in it
                //      2 - A destination pool exists
                //      2a - No sub-pool or media in source
                //      2b - A destination pool and media in source
                bool createPoolAndMedia = false;
                // Major Case #1 - no dest pool
                if (destinationPoolInfo.Type == 0)
                {
                    // Case 1a - Nothing in the source pool so only make one in the destination
                    // Case 1b - Something in source pool so:
                    //             Make a pool as above (copy barcodes)
                    //             Create media in pool
                    createPoolAndMedia = (sourcePoolInfo.dwNumberOfMediaPools > 0) || (sourcePoolInfo.dwNumberOfPhysicalMedia > 0);

                    // Nothing to see with an empty 1a.
                    if (!createPoolAndMedia)
                        continue;
                }
                // Major Case #2 - There is a destination pool
                // Case 2a - no sub-pool in source meaning there is some physical media (only one level of nesting allowed in NTMS/RSM).
                //              If PoolType is wrong then we don't want to copy the tapes since we don't want to mix barcodes across databases.
                //              If MediaType is wrong we don't want to copy the tapes.
                else if (sourcePoolInfo.dwNumberOfMediaPools == 0 && sourcePoolInfo.dwNumberOfPhysicalMedia > 0)
                {
                    // Case 2b - source pool has media in is so...
                    //              Compare the pool types, bail out if they don't match.
                    //              Compare media types, bail out if they don't match
                    MediaTypeInfo sourceMediaTypeInfo = new MediaTypeInfo();
                    rc = m_src.GetMediaTypeInformation(sourcePoolInfo.MediaType, ref sourceMediaTypeInfo);
                    if (rc != NtmsApi.RsmApi.NO_ERROR)
                    {
                        m_lastError = rc;
                        m_lastErrorText = "Get source media type, pool = " + sourcePoolInfo.Name + ", API = " + m_src.LastErrorText;
                        status.Add(this.LastErrorText + ", rc = " + rc.ToString() + ", skipped");
                        continue;
                    }
                    MediaTypeInfo destinationMediaTypeInfo = new MediaTypeInfo();
                    rc = m_dest.GetMediaTypeInformation(destinationPoolInfo.MediaType, ref destinationMediaTypeInfo);
                    if (rc != NtmsApi.RsmApi.NO_ERROR)
                    {
                        m_lastError = rc;
                        m_lastErrorText = "Get destination media type, pool = " + sourcePoolInfo.Name + ", API = " + m_dest.LastErrorText;
                        status.Add(this.LastErrorText + ", rc = " + rc.ToString() + ", skipped");
                        continue;
                    }
                    // Case 2b- If pool types and device types match then go copy the media into the pool
                    if (sourceMediaTypeInfo.DeviceType != destinationMediaTypeInfo.DeviceType || sourcePoolInfo.PoolType != destinationPoolInfo.PoolType)
                    {
                        m_lastError = RsmApi.ERROR_INVALID_PARAMETER;
                        m_lastErrorText = "Incompatible src-dest pools, pool = " + sourcePoolInfo.Name + ", check & fix pool and media type";
                        status.Add(this.LastErrorText + ", skipped");
                        continue;
                    }
                }

                string newPoolPath = Path.Combine(destPath, sourcePoolInfo.Name);
                if (createPoolAndMedia)
                {
                    status.Add(newPoolPath);

                    Guid newPoolId = new Guid();
                    // The new pool gets the full destination path as its name and the destination
                    // media type mapped by device type; an empty GUID comes back if no mapping is
                    // found. NTMS_CREATE_NEW makes the call fail on an existing pool, which is
                    // expected here because the pool is created only when no match was found.
                    rc = m_dest.CreateNtmsMediaPool(newPoolPath, this.destinationMediaTypeFromSourceMediaType(sourcePoolInfo.MediaType), NtmsCreateOptions.NTMS_CREATE_NEW, out newPoolId);
                    if (rc != RsmApi.NO_ERROR)
                    {
                        m_lastError = rc;
                        m_lastErrorText = "Create media pool failed, pool = " + newPoolPath + ", API = " + m_dest.LastErrorText;
                        status.Add(this.LastErrorText + ", rc = " + rc.ToString());
                        continue;
                    }

                    // Point to the ID of the new pool (steal it from the destination media pool struct instance).
                    destinationPoolInfo.ObjectGuid = newPoolId;
                }
                string newSrcPoolName = Path.Combine(srcPath, sourcePoolInfo.Name);

                // A pool with sub-pools is only recursed into; media sitting directly in such a
                // pool are not copied.
                if (sourcePoolInfo.dwNumberOfMediaPools > 0)
                {
                    status.AddRange(this.copyMediaPools(newSrcPoolName, sourcePoolInfo.ObjectGuid, newPoolPath, destinationPoolInfo.ObjectGuid));
                }
                else if (sourcePoolInfo.dwNumberOfPhysicalMedia > 0)
                {
                    status.AddRange(this.copyMediaInPool(newSrcPoolName, sourcePoolInfo.ObjectGuid, destinationPoolInfo.ObjectGuid));
                }
            }

            return status.ToArray();
        }

        /// <summary>
        /// Copies the media of one pool. Destination media are indexed by physical-medium GUID, and
        /// each source medium is matched against them by its label ID bytes. A match gets completed
        /// if needed, and anything unmatched is created at the destination.
        /// </summary>
        private string[] copyMediaInPool(string poolname, Guid srcPoolId, Guid destPoolId)
        {
            List<string> status = new List<string>();
            PhysicalMediumInfo[] sourceMediaInfo;
            int rcSource = m_src.GetPhysicalMediaInformation(srcPoolId, out sourceMediaInfo);
            if (rcSource != RsmApi.NO_ERROR)
            {
                m_lastError = rcSource;
                m_lastErrorText = "Get source pool media, pool = " + poolname + ", API = " + m_src.LastErrorText;
                status.Add(this.LastErrorText + ", rc = " + rcSource.ToString() + ", skipped");
                return status.ToArray();
            }

            string text = "pool = " + poolname;
            text = text + ", num media = " + sourceMediaInfo.Length.ToString();
            status.Add(text);

            PhysicalMediumInfo[] destMediaInfo;
            int rcDestination = m_dest.GetPhysicalMediaInformation(destPoolId, out destMediaInfo);
            if (rcDestination != RsmApi.NO_ERROR)
            {
                m_lastError = rcDestination;
                m_lastErrorText = "Get destination pool media, pool = " + poolname + ", API = " + m_dest.LastErrorText;
                status.Add(this.LastErrorText + ", rc = " + rcDestination.ToString() + ", skipped");
                return status.ToArray();
            }

            // get dest partition ids for comparison to source
            Dictionary<Guid, PartitionInfo> destPartitions = new Dictionary<Guid, PartitionInfo>();
            foreach (PhysicalMediumInfo mediaDest in destMediaInfo)
            {
                PartitionInfo[] destMediaPartition;
                rcDestination = m_dest.GetPartitionInformation(mediaDest.ObjectGuid, out destMediaPartition);
                if (rcDestination != RsmApi.NO_ERROR)
                {
                    m_lastError = rcDestination;
                    m_lastErrorText = "Get dest partition info, pool = " + poolname + ", phys-medium-name = " + mediaDest.Name + ", API = " + m_dest.LastErrorText;
                    status.Add(this.LastErrorText + ", rc = " + rcDestination.ToString() + ", skipped");
                    continue;
                }
                // Only media with exactly one partition are indexed; all others are skipped and
                // can't match a source medium.
                if (destMediaPartition.Length > 1)
                {
                    // rc here is still NO_ERROR, so these skips log rc = 0 and set LastError to 0.
                    m_lastError = rcDestination;
                    m_lastErrorText = "Got too many partitions, pool = " + poolname + ", phys-medium-name = " + mediaDest.Name;
                    status.Add(this.LastErrorText + ", rc = " + rcDestination.ToString() + ", skipped");
                    continue;
                }
                if (destMediaPartition.Length < 1)
                {
                    m_lastError = rcDestination;
                    m_lastErrorText = "No partition, pool = " + poolname + ", phys-medium-name = " + mediaDest.Name;
                    status.Add(this.LastErrorText + ", rc = " + rcDestination.ToString() + ", skipped");
                    continue;
                }
                destPartitions.Add(mediaDest.ObjectGuid, destMediaPartition[0]);
            }

            foreach (PhysicalMediumInfo mediaSource in sourceMediaInfo)
            {

                PartitionInfo[] srcMediaPartition;
                rcSource = m_src.GetPartitionInformation(mediaSource.ObjectGuid, out srcMediaPartition);
                if (rcSource != RsmApi.NO_ERROR)
                {
                    m_lastError = rcSource;
                    m_lastErrorText = "Get src partition info, pool = " + poolname + ", phys-medium-name = " + mediaSource.Name + ", API = " + m_src.LastErrorText;
                    status.Add(this.LastErrorText + ", rc = " + rcSource.ToString() + ", skipped");
                    continue;
                }
                if (srcMediaPartition.Length > 1)
                {
                    m_lastError = rcSource;
                    m_lastErrorText = "Got too many src partitions, phys-medium-name = " + mediaSource.Name;
                    status.Add(this.LastErrorText + ", rc = " + rcSource.ToString() + ", skipped");
                    continue;
                }
                if (srcMediaPartition.Length < 1)
                {
                    m_lastError = rcSource;
                    m_lastErrorText = "No src partition, phys-medium-name = " + mediaSource.Name;
                    status.Add(this.LastErrorText + ", rc = " + rcSource.ToString() + ", skipped");
                    continue;
                }

                Guid matchedMediaId = Guid.Empty;
                // try to find the barcode in the other pool
                foreach (PartitionInfo partitionInfoDest in destPartitions.Values)
                {

                    // Labels match only when the lengths are equal and every byte agrees; the loop
                    // stops at the first differing byte.
                    if (partitionInfoDest.dwOmidLabelIdLength == srcMediaPartition[0].dwOmidLabelIdLength)
                    {
                        bool match = true;
                        for (int extent = 0; match && extent < partitionInfoDest.dwOmidLabelIdLength; ++extent)
                        {
                            match = match && (partitionInfoDest.OmidLabelId[extent] == srcMediaPartition[0].OmidLabelId[extent]);
                        }

                        if (match)
                        {
                            // PhysicalMedia of the partition is the key used in destPartitions, so
                            // the lookups below use it.
                            matchedMediaId = partitionInfoDest.PhysicalMedia;
                            break;
                        }
                    }
                }

                text = "    medium = ";
                // Both in source and destination but state isn't the same - close media in destination
                // Typical case - medium was open and now it is closed so close it in the destination
                if (matchedMediaId != Guid.Empty
                    && srcMediaPartition[0].State != destPartitions[matchedMediaId].State
                    && srcMediaPartition[0].State == (int)NtmsPartitionState.NTMS_PARTSTATE_FULL
                    && destPartitions[matchedMediaId].State == (int)NtmsPartitionState.NTMS_PARTSTATE_NON_PART
                    )
                {
                    // Completion is set on the logical medium of the partition, not on the
                    // physical medium.
                    Guid mediaId = destPartitions[matchedMediaId].LogicalMedia;
                    rcDestination = m_dest.SetNtmsMediaComplete(ref mediaId);
                    if (rcDestination == RsmApi.ERROR_SUCCESS)
                        text = text + destPartitions[matchedMediaId].Name + " completed";
                    else
                    {
                        text = text + destPartitions[matchedMediaId].Name + " failed to complete at target";
                        if (LogVerbose)
                            text = text + ", WinError = " + rcDestination.ToString();
                    }

                    status.Add(text);
                    continue;
                }

                // Both in source and destination and statess match so we're done
                if (matchedMediaId != Guid.Empty && !LogQuiet)
                {
                    text = text + destPartitions[matchedMediaId].Name + " found in target";
                    status.Add(text);
                    continue;
                }

                // Create the new medium in the copy of the media pool 
                if (matchedMediaId == Guid.Empty)
                {
                    // Create medium (media and partition) for every source medium if not equal to the found barcode (by guid)
                    PhysicalMediumInfo newPhysicalMedium = mediaSource;
                    newPhysicalMedium.CurrentLibrary = Guid.Empty;
                    newPhysicalMedium.HomeSlot = Guid.Empty;
                    newPhysicalMedium.Location = Guid.Empty;
                    newPhysicalMedium.MediaPool = destPoolId;
                    newPhysicalMedium.MediaType = this.destinationMediaTypeFromSourceMediaType(newPhysicalMedium.MediaType);
                    newPhysicalMedium.MountedPartition = Guid.Empty;
                    newPhysicalMedium.ObjectGuid = Guid.Empty;

                    PartitionInfo newPartition = srcMediaPartition[0];
                    newPartition.ObjectGuid = Guid.Empty;
                    newPartition.PhysicalMedia = Guid.Empty;
                    if (newPartition.State == (int)NtmsPartitionState.NTMS_PARTSTATE_IMPORTED)
                        // make clone look like was created from commandline
                        newPartition.State = (int)NtmsPartitionState.NTMS_PARTSTATE_NON_PART;

                    // Allocated partitions are not recreated. The state checked is the one after
                    // imported media are turned into not-partitioned.
                    if (newPartition.State != (int)NtmsPartitionState.NTMS_PARTSTATE_ALLOCATED)
                    {
                        // media all set up to copy now
                        rcDestination = m_dest.CreateNtmsMedia(ref newPhysicalMedium, ref newPartition, NtmsCreateNtmsMediaOptions.NTMS_ERROR_ON_DUPLICATE);
                        if (rcDestination != RsmApi.NO_ERROR)
                        {
                            m_lastError = rcDestination;
                            m_lastErrorText = "Failed to create medium, phys-name = " + mediaSource.Name +
                                ", part-name = " + newPartition.Name + ", part-state = " + srcMediaPartition[0].State +
                                ", part-lab-info = " + srcMediaPartition[0].szOmidLabelInfo +
                                ", part-lab-type = " + srcMediaPartition[0].szOmidLabelType +
                                ", pool-name/ID = " + poolname + "/" + destPoolId;
                            // A 16-byte label ID is shown as a GUID; for any other length only the
                            // length is logged.
                            if (srcMediaPartition[0].dwOmidLabelIdLength == 16)
                            {
                                byte[] bytes = new byte[16];
                                for (int i = 0; i < 16; ++i)
                                    bytes[i] = srcMediaPartition[0].OmidLabelId[i];
                                this.m_lastErrorText += ", omid = " + (new Guid(bytes)).ToString();
                            }
                            else
                                this.m_lastErrorText += ", omid.length = " + srcMediaPartition[0].dwOmidLabelIdLength;
                            text = text + LastErrorText + ", rc = " + rcDestination.ToString();
                            status.Add(text);
                        }
                        else
                        {
                            if (!LogQuiet)
                            {
                                text = text + newPhysicalMedium.Name + " / " + newPartition.Name;
                                status.Add(text);
                            }
                        }
                    }
                }
            }

            return status.ToArray();
        }

        /*
         * Convert between schemes so we can copy media types in dest instead of requiring the user to create them.
         * Passed in from source, return mapping device type media type in dest
         */
        private Guid destinationMediaTypeFromSourceMediaType(Guid srcMediaType)
        {
            int rc;
            if (this.m_srcMediaTypes == null)
            {
                rc = this.m_src.GetMediaTypeInformation(Guid.Empty, out this.m_srcMediaTypes);
                if (rc != RsmApi.NO_ERROR)
                {
                    m_lastError = rc;
                    m_lastErrorText = "Get source media types, API = " + m_src.LastErrorText;
                    return Guid.Empty;
                }
            }

            if (this.m_destMediaTypes == null)
            {
                rc = this.m_dest.GetMediaTypeInformation(Guid.Empty, out this.m_destMediaTypes);
                if (rc != RsmApi.NO_ERROR)
                {
                    m_lastError = rc;
                    m_lastErrorText = "Get destination media types, API = " + m_dest.LastErrorText;
                    return Guid.Empty;
                }
            }

            foreach (MediaTypeInfo mediaTypeSrc in m_srcMediaTypes)
            {
                if (mediaTypeSrc.ObjectGuid == srcMediaType)
                {
                    foreach (MediaTypeInfo mediaTypeDst in m_destMediaTypes)
                    {
                        if (mediaTypeSrc.MediaType == mediaTypeDst.MediaType)
                            return mediaTypeDst.ObjectGuid;
                    }
                }
            }

            return Guid.Empty;
        }
    }
}
