/*
 * Exercises the CopyRSM class end to end against per-host catalog files written by Catalog, with
 * each test using its own host names so the files never clash. It checks the pool listing from
 * showPools in plain and verbose form, and for hosts that can't be opened or read. It then checks
 * the status lines and destination partition states that copyMediaPools produces, including the
 * refusal of a label the destination already holds.
 */
using System.IO;
using Xunit;

namespace DuplicateRSMTests
{
    public class CopyRSMTests
    {
        /// <summary>
        /// This is the expected plain listing of Catalog.Source: each pool appears as a path under
        /// \/ in creation order, parent before child, and its trailing comma and space precede the
        /// empty description.
        /// </summary>
        private static readonly string[] SourcePools = { " pool =  \\/Backup, ", " pool =  \\/Backup/Weekly, ",
            " pool =  \\/Archive, ", " pool =  \\/Offsite, ", " pool =  \\/Import, " };

        [Fact]
        public void ShowPoolsListsBothPoolTreesAndVerboseAddsTypesAndCounts()
        {
            string source = Catalog.Source("show-src");
            string destination = Catalog.Destination("show-dst");
            CopyRSM.CopyRSM copy = new CopyRSM.CopyRSM(source, destination);
            string[] expected = ["Source", .. SourcePools, "Destination", " pool =  \\/Archive, ", " pool =  \\/Offsite, "];
            Assert.Equal(expected, copy.showPools());

            copy.LogVerbose = true;
            string[] verbose = copy.showPools();
            // Verbose appends the pool type and two counts. Backup holds one sub-pool and no
            // media, giving 1, 0, and Import holds no sub-pool and one medium, giving 0, 1.
            Assert.Contains(" pool =  \\/Backup, , 1000, 1, 0", verbose);
            Assert.Contains(" pool =  \\/Import, , 3, 0, 1", verbose);
        }

        [Fact]
        public void ShowPoolsListsAHostThatCannotBeOpenedOrReadAsInvalid()
        {
            string source = Catalog.Source("invalid-src");
            string[] expected = ["Source", .. SourcePools, "Destination", "<invalid>"];
            Assert.Equal(expected, new CopyRSM.CopyRSM(source, "no-such-host").showPools());
            // When the source is unreadable, the destination is listed as invalid too, even though
            // it names a valid catalog.
            Assert.Equal(new[] { "Source", "<invalid>", "Destination", "<invalid>" }, new CopyRSM.CopyRSM("no-such-host", source).showPools());

            // The catalog exists when the CopyRSM is built and is deleted before showPools runs,
            // which covers a host that opens but whose catalog can no longer be read.
            CopyRSM.CopyRSM copy = new CopyRSM.CopyRSM(source, new Catalog("unread-dst").Write());
            File.Delete(Catalog.PathOf("unread-dst"));
            Assert.Equal(expected, copy.showPools());
        }

        [Fact]
        public void CopyAppliesThePoolAndPartitionRules()
        {
            string source = Catalog.Source("rules-src");
            string destination = Catalog.Destination("rules-dst");
            string[] status = new CopyRSM.CopyRSM(source, destination).copyMediaPools();

            // Offsite exists on the destination with a DVD media type, so it is skipped and its
            // tape 0301 never arrives.
            Assert.Contains("Incompatible src-dest pools, pool = Offsite, check & fix pool and media type, skipped", status);
            Assert.Null(Catalog.State(destination, "0301"));
            // Tape A1 already sits on the destination unpartitioned with a logical medium, so the
            // copy completes it to Full. The Allocated tape 0103 is not copied, and the Imported
            // tape 0102 arrives unpartitioned.
            Assert.Contains("    medium = Tape A1 side A completed", status);
            Assert.Equal(Catalog.Full.ToString(), Catalog.State(destination, "0201"));
            Assert.Null(Catalog.State(destination, "0103"));
            Assert.Equal(Catalog.NotPartitioned.ToString(), Catalog.State(destination, "0102"));
        }

        [Fact]
        public void ADuplicateLabelIsRefused()
        {
            string source = Catalog.Source("duplicate-src");
            Catalog elsewhere = new Catalog("duplicate-dst");
            elsewhere.Medium(elsewhere.Pool("none", "Spare", 1000, Catalog.Lto), "Tape S1", Catalog.Full, "0101", "none");
            string destination = elsewhere.Write();

            string[] status = new CopyRSM.CopyRSM(source, destination).copyMediaPools();
            // The destination already holds label 0101 under another pool, so creating Tape W1
            // fails, and the status line ends with the asserted label length and return code.
            Assert.Contains(status, s => s.StartsWith("    medium = Failed to create medium, phys-name = Tape W1,") && s.EndsWith(", omid.length = 2, rc = 183"));
        }
    }
}
