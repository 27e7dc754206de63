/*
 * Drives the DuplicateRSM command line by invoking its non-public static Main through reflection
 * with the hosts as arguments, and captures everything it prints. Each test writes its own
 * catalogs, runs Main once or twice, then checks both the console text and the resulting
 * destination catalog. The cases are usage on too few hosts, a copy and its rerun, a chain of
 * three hosts, the -b back-copy, the -q and -v output levels, and a failing pair that does not
 * stop the next.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace DuplicateRSMTests
{
    /// <summary>
    /// Runs the program's Main; the tests of this class share the console, so they run one at a time.
    /// </summary>
    public class ProgramTests
    {
        private static string Run(params string[] args)
        {
            // Main must stay non-public and static with a string[] parameter; otherwise GetMethod
            // returns null and the Invoke below throws.
            MethodInfo main = Assembly.Load("DuplicateRSM").GetType("CopyRSM.DuplicateRSM")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            StringWriter output = new StringWriter();
            // The old writer is restored in finally so that an exception from Main, which Invoke
            // wraps in a TargetInvocationException, does not leave Console redirected for later
            // tests.
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The args array is wrapped in an object[] so it arrives as Main's single
                // parameter rather than being spread over parameters.
                main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void FewerThanTwoHostsPrintsTheUsage()
        {
            string source = Catalog.Source("usage-src");
            // "-b" is not a host, so only one host remains and no copy is attempted.
            string output = Run("-b", source);
            Assert.Contains("Usage:", output);
            Assert.DoesNotContain("Copy from", output);
        }

        [Fact]
        public void CopiesBackupPoolsAndMediaAndFindsThemOnTheNextRun()
        {
            string source = Catalog.Source("copy-src");
            string destination = Catalog.Destination("copy-dst");

            // The first run copies the backup pools and Tape W1, which is logged as created with
            // its side name. The Import pool, of type 3, and its tape 0401 stay behind.
            string output = Run(source, destination);
            Assert.Contains("*** Copy from copy-src to copy-dst", output);
            Assert.Contains("    medium = Tape W1 / Tape W1 side A", output);
            string copied = Catalog.Read(destination);
            Assert.Contains("|Backup|", copied);
            Assert.Contains("|Weekly|", copied);
            Assert.Equal(Catalog.Full.ToString(), Catalog.State(destination, "0101"));
            Assert.DoesNotContain("|Import|", copied);
            Assert.Null(Catalog.State(destination, "0401"));

            // The second run finds the same medium already present and creates nothing, so no
            // created line containing " / " appears.
            output = Run(source, destination);
            Assert.Contains("    medium = Tape W1 side A found in target", output);
            Assert.DoesNotContain(" / ", output);
        }

        [Fact]
        public void AChainOfThreeHostsReachesTheThird()
        {
            string first = Catalog.Source("chain-1");
            string second = new Catalog("chain-2").Write();
            string third = new Catalog("chain-3").Write();
            // Hosts are copied pairwise along the list, so 0101 reaches the third host through the
            // second, which starts with no pools.
            Run(first, second, third);
            Assert.Equal(Catalog.Full.ToString(), Catalog.State(third, "0101"));
        }

        [Fact]
        public void BackAndForthCarriesTheLastHostBackToTheFirst()
        {
            string first = new Catalog("back-1").Write();
            string last = Catalog.Source("back-2");
            // "-b" before the last host adds a copy from that host back to the first, which starts
            // with no pools.
            string output = Run(first, "-b", last);
            Assert.Contains("*** Copy from back-2 to back-1", output);
            Assert.Equal(Catalog.Full.ToString(), Catalog.State(first, "0101"));
        }

        [Fact]
        public void QuietDropsFoundAndCreatedLinesAndVerboseAddsTheWinError()
        {
            string source = Catalog.Source("quiet-src");
            string destination = new Catalog("quiet-dst").Write();
            // With -q, neither the copying run nor the repeat run prints a medium line, although
            // the first run still copies 0101.
            Assert.DoesNotContain("medium = ", Run("-q", source, destination));
            Assert.NotNull(Catalog.State(destination, "0101"));
            Assert.DoesNotContain("medium = ", Run("-q", source, destination));

            Catalog noLogicalMedium = new Catalog("verbose-dst");
            // Tape A1 sits unpartitioned with logical medium "none", so completing it fails.
            // Without -v the line ends at "target", and with -v it adds WinError 4312.
            noLogicalMedium.Medium(noLogicalMedium.Pool("none", "Archive", 1000, Catalog.Lto), "Tape A1", Catalog.NotPartitioned, "0201", "none");
            destination = noLogicalMedium.Write();
            Assert.Contains("    medium = Tape A1 side A failed to complete at target\n", Run(source, destination));
            Assert.Contains("    medium = Tape A1 side A failed to complete at target, WinError = 4312", Run("-v", source, destination));
        }

        [Fact]
        public void AHostWithoutACatalogFailsAndTheNextPairStillRuns()
        {
            string source = Catalog.Source("missing-src");
            string destination = new Catalog("missing-dst").Write();
            // The missing host fails with WinError 1722 when its session is opened, yet the
            // following source-to-destination pair still copies 0101.
            string output = Run("missing-host", source, destination);
            Assert.Contains("Failed to open NTMS session, host = missing-host, WinError = 1722", output);
            Assert.Equal(Catalog.Full.ToString(), Catalog.State(destination, "0101"));
        }
    }
}
