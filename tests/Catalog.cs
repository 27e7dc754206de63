using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NtmsApi;

namespace DuplicateRSMTests
{
    /// <summary>
    /// Writes a host catalog in the stand-in's format into the folder that NTMS_HOSTS names.
    /// </summary>
    class Catalog
    {
        public const string Lto = "00000000-0000-4000-8000-000000000051";
        public const string Dvd = "00000000-0000-4000-8000-000000000060";
        public const int Full = (int)NtmsPartitionState.NTMS_PARTSTATE_FULL;
        public const int Imported = (int)NtmsPartitionState.NTMS_PARTSTATE_IMPORTED;
        public const int Allocated = (int)NtmsPartitionState.NTMS_PARTSTATE_ALLOCATED;
        public const int NotPartitioned = (int)NtmsPartitionState.NTMS_PARTSTATE_NON_PART;

        private readonly List<string> lines = new List<string>();
        private readonly string host;

        public Catalog(string host)
        {
            this.host = host;
            lines.Add("type|" + Lto + "|LTO|51|31");
        }

        public static string PathOf(string host)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("NTMS_HOSTS"), host);
        }

        private string Add(string kind, params object[] fields)
        {
            string id = Guid.NewGuid().ToString();
            lines.Add(kind + "|" + id + "|" + string.Join("|", fields));
            return id;
        }

        public string Pool(string parent, string name, int poolType, string mediaType)
        {
            return Add("pool", parent, name, "", poolType, mediaType);
        }

        public void Medium(string pool, string name, int state, string label, string logicalMedium)
        {
            string medium = Add("medium", pool, name, Lto);
            Add("partition", medium, name + " side A", state, logicalMedium, label, "MTF", "");
        }

        public string Write()
        {
            File.WriteAllLines(PathOf(host), lines);
            return host;
        }

        /// <summary>
        /// A backup pool with a backup sub-pool of three media, two more backup pools and an import
        /// pool.
        /// </summary>
        public static string Source(string host)
        {
            Catalog c = new Catalog(host);
            string weekly = c.Pool(c.Pool("none", "Backup", 1000, "none"), "Weekly", 1000, Lto);
            c.Medium(weekly, "Tape W1", Full, "0101", "none");
            c.Medium(weekly, "Tape W2", Imported, "0102", "none");
            c.Medium(weekly, "Tape W3", Allocated, "0103", "none");
            c.Medium(c.Pool("none", "Archive", 1000, Lto), "Tape A1", Full, "0201", "none");
            c.Medium(c.Pool("none", "Offsite", 1000, Lto), "Tape O1", Full, "0301", "none");
            c.Medium(c.Pool("none", "Import", 3, Lto), "Tape I1", Imported, "0401", "none");
            return c.Write();
        }

        /// <summary>
        /// Archive holds Tape A1 not partitioned; Offsite stands on a media type of another device
        /// type.
        /// </summary>
        public static string Destination(string host)
        {
            Catalog c = new Catalog(host);
            c.lines.Add("type|" + Dvd + "|DVD|60|51");
            c.Medium(c.Pool("none", "Archive", 1000, Lto), "Tape A1", NotPartitioned, "0201", Guid.NewGuid().ToString());
            c.Pool("none", "Offsite", 1000, Dvd);
            return c.Write();
        }

        public static string Read(string host)
        {
            return File.ReadAllText(PathOf(host));
        }

        /// <summary>
        /// The state of the partition with this label, or null when the host has none.
        /// </summary>
        public static string State(string host, string label)
        {
            return File.ReadAllLines(PathOf(host)).Select(line => line.Split('|'))
                .Where(f => f[0] == "partition" && f[6] == label).Select(f => f[4]).FirstOrDefault();
        }
    }
}
