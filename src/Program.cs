using System.Diagnostics;
using System.Reflection;

using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.util.trace;

/// <summary>
/// Traces the patch level and the command-line options that the process's arguments resolve to.
/// </summary>
internal static class Program
{
    private static void Main()
    {
        Trace.Listeners.Add(new ConsoleTraceListener());
        Log.Debug("PatchLevel=", typeof(Program).Assembly.GetCustomAttribute<AssemblyPatchLevelAttribute>().PatchLevel);
        foreach (PropertyInfo option in typeof(CommandLineOptions).GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // IsPasswordSet stands in for the password itself.
            if (option.Name != "Password")
            {
                Log.Debug(option.Name, "=", option.GetValue(null));
            }
        }
    }
}
