/*
 * Runs the built BackEnd.dll through the dotnet host and checks what it traces to standard output.
 * Run requires exit code 0, so a crash on bad arguments fails the test before any text check. The
 * cases expect later switches to win, switch names to ignore case, values to be unescaped, a bad
 * link to be reported rather than fatal, and passwords to be masked.
 */
using System;
using System.Diagnostics;
using System.IO;

using Xunit;

public class StartTests
{
    private static string Run(params string[] args)
    {
        // Only standard output is redirected; the trace reaches it through the console listener
        // that Program adds.
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BackEnd.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using (Process process = Process.Start(start))
        {
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    [Fact]
    public void TracesTheOptionsOfTheSwitches()
    {
        // '/CLIENT=200' after '/client=100' wins, so the last switch counts regardless of case.
        // '/shortcut=SU01' also takes 'a' and '/unittest' as its value, which is why IsUnitTest
        // stays False.
        string output = Run("/client=100", "/CLIENT=200", "/password=Pa55word", "/connectionname=My%20System", "/type=r3",
            "sap-nwbc:nohost", "/outofprocess=TRUE", "/attach", "/shortcut=SU01", "a", "/unittest");

        Assert.Contains("PatchLevel=2607.6068.11593", output);
        Assert.Contains("Client=200", output);
        Assert.Contains("ConnectionName=My System", output);
        Assert.Contains("ConfigConnectionType=ABAP", output);
        Assert.Contains("Failed to parse command-line argument: sap-nwbc:nohost", output);
        Assert.Contains("OutOfProcess=True", output);
        Assert.Contains("IsAttachDebuggerRequested=True", output);
        Assert.Contains("SapShortcut=SU01 a /unittest", output);
        Assert.Contains("IsUnitTest=False", output);
        Assert.Contains("IsPasswordSet=True", output);
        // Log replaces the command-line password with '***' in every traced line.
        Assert.DoesNotContain("Pa55word", output);
        Assert.Contains("***", output);
    }

    [Fact]
    public void SwitchesWinOverTheLinkAndItsPasswordIsMasked()
    {
        // The /user switch after the link overrides the user in the link, while the link's
        // password is masked inside the traced link text.
        string output = Run("sap-nwbc:alice:Secr3t;connection=fiori@http://host:8000/ui", "/user=bob");

        Assert.Contains("User=bob", output);
        Assert.Contains("ConfigConnectionType=FIORI", output);
        Assert.Contains("IsPasswordSet=True", output);
        Assert.Contains("SapNwbcUrl=Url: sap-nwbc:alice:***;connection=fiori", output);
        Assert.DoesNotContain("Secr3t", output);
    }
}
