// Stand-in for CMlauncher.exe, the helper program that sets up the restricted account's
// scheduled start. That helper is not in this repository; this one only checks the arguments
// that UACprompt passes and tells what it would schedule. It changes nothing on the machine.
using System;

namespace CMlauncher
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string user = null;
            string password = null;
            bool setScheduler = false;

            foreach (string arg in args)
            {
                if (arg.StartsWith("/LocalUser=", StringComparison.OrdinalIgnoreCase))
                    user = arg.Substring("/LocalUser=".Length);
                else if (arg.StartsWith("/AdminPassword=", StringComparison.OrdinalIgnoreCase))
                    password = arg.Substring("/AdminPassword=".Length);
                else if (string.Equals(arg, "/SetScheduler", StringComparison.OrdinalIgnoreCase))
                    setScheduler = true;
            }

            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password) || !setScheduler)
            {
                Console.WriteLine("ERROR: usage: CMlauncher \"/LocalUser=<user>\" \"/AdminPassword=<password>\" /SetScheduler");
                return 1;
            }

            Console.WriteLine("Would schedule CryptoMonitor to start at the logon of local user " + user + ".");
            return 0;
        }
    }
}
