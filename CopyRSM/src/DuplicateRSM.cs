/*
 * Copies media pools along a chain of hosts named on the command line. Main uses HelpWithMyArgs to
 * split the arguments into host names and dash switches, and prints usage if fewer than two hosts
 * remain. Otherwise it calls copyRsm for each neighbouring pair from first to last, and with -b it
 * also does so from last back to first. Each copyRsm call builds a CopyRSM for one source and
 * destination, sets its log level, and prints either the copy results or its error text.
 */
using System;

namespace CopyRSM {
    class DuplicateRSM {
        // args will always be the host names to duplicate
        // if switches are included, they will start with -
        static void Main(string[] args) {
            HelpWithMyArgs argsHelper = new HelpWithMyArgs(args);
            if (!argsHelper.HasTwoOrMoreHosts) {
                String processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                Console.WriteLine("Usage:");
                Console.WriteLine("   " + processName + " [-b] [-q | -v] <hostOne> <hostTwo> ...");
                Console.WriteLine("   <hostOne> - DNS name of one host");
                Console.WriteLine("   <hostTwo> - DNS name of one host");
                Console.WriteLine("   ...       - DNS names of other hosts");
                Console.WriteLine("   -b        - back-&-forth, will update <hostOne> as well as <hostTwo>");
                Console.WriteLine("   -q        - quiet, will log only errors");
                Console.WriteLine("   -v        - verbose, will log debug level info");
                return;
            }

            // Each host copies to the next one. For example, hosts A B C give A→B and then B→C, so
            // what A holds is carried on to C in a single pass.
            for (int i = 0; i < argsHelper.Hosts.Length - 1; i++) {
                copyRsm(argsHelper.Hosts[i], argsHelper.Hosts[i + 1], argsHelper.HasSwitch("q"),
                    argsHelper.HasSwitch("v"));
            }
            
            if (argsHelper.HasSwitch("b")) {
                // This runs the chain in reverse, so A B C gives C→B and then B→A, which lets the
                // first host receive what was pushed forward.
                for (int i=argsHelper.Hosts.Length-1; i>0; i--) {
                    copyRsm(argsHelper.Hosts[i], argsHelper.Hosts[i-1], argsHelper.HasSwitch("q"),
                        argsHelper.HasSwitch("v"));
                }
            }
        }

        private static void copyRsm(String src, String dest, bool isQuiet, bool isVerbose) {
            Console.WriteLine("");
            Console.WriteLine("***--------------------------------------***");
            Console.WriteLine("*** Copy from " + src + " to " + dest);
            Console.WriteLine("***--------------------------------------***");
            CopyRSM crsm = new CopyRSM(src, dest);
            // If both -q and -v are given, quiet wins and verbose is never set.
            if (isQuiet) {
                crsm.LogQuiet = true;
            } else if (isVerbose) {
                crsm.LogVerbose = true;
            }
            // A failed setup only prints the error for this pair, and Main still goes on to the
            // next pair.
            if (crsm.IsInitialized) {
                foreach (String s in crsm.copyMediaPools()) {
                    Console.WriteLine(s);
                }
            } else {
                Console.WriteLine(crsm.LastErrorText);
            }
        }

        // A class to split out switches from arguments, and then perform a search on those switches.
        class HelpWithMyArgs {
            private String[] m_args;
            private String[] m_switches;

            public HelpWithMyArgs(String[] args) {
                System.Collections.Generic.List<String> tmpArgs = new System.Collections.Generic.List<String>();
                System.Collections.Generic.List<String> tmpSwitches = new System.Collections.Generic.List<String>();
                foreach (String arg in args) {
                    // Any argument starting with "-" is treated as a switch. All other arguments
                    // are hosts, kept in the order they were given.
                    if (arg.IndexOf("-") == 0) {
                        tmpSwitches.Add(arg);
                    } else {
                        tmpArgs.Add(arg);
                    }
                }
                m_args = tmpArgs.ToArray();
                m_switches = tmpSwitches.ToArray();
            }

            public Boolean HasTwoOrMoreHosts { get { return m_args.Length >= 2; } }
            public String[] Hosts { get { return m_args; } }

            public Boolean HasSwitch(String value) {
                foreach (string s in m_switches) {
                    // The letter must come right after the dash, so "-qv" matches "q" but not "v".
                    // Combined switches therefore have to be given separately.
                    if (s.IndexOf(value) == 1) {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
