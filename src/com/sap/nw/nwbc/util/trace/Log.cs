using System;
using System.Security;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Writes the trace through System.Diagnostics.Trace, one line a call, with the level. The
    /// plain text of the command-line passwords is written as "***".
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Login password given on the command line.
        /// </summary>
        public static SecureString CmdLinePassword { get; set; }

        /// <summary>
        /// Proxy password given on the command line.
        /// </summary>
        public static SecureString CmdLineProxyPassword { get; set; }

        public static void Verbose(params object[] parts)
        {
            Write("Verbose", parts);
        }

        public static void Debug(params object[] parts)
        {
            Write("Debug", parts);
        }

        public static void Error(params object[] parts)
        {
            Write("Error", parts);
        }

        public static void LogException(Exception e, string message)
        {
            Error(message, ": ", e.Message);
        }

        private static void Write(string level, object[] parts)
        {
            string line = string.Concat(parts);
            foreach (SecureString password in new[] { CmdLinePassword, CmdLineProxyPassword })
            {
                if (password.IsSet())
                {
                    line = line.Replace(password.AsString(), "***");
                }
            }
            System.Diagnostics.Trace.WriteLine(level + ": " + line);
        }
    }
}
