/*
 * Runs the built program with -h under script and checks that the help text and the version appear
 * and that it exits with 0 after a key is sent.
 */
using System.Diagnostics;
using Xunit;

namespace ComponentsScanner.Tests;

public class HelpTests
{
    [Fact]
    public void HelpPrintsTheHelpTextWithTheVersionAndWaitsForAKey()
    {
        // script gives the program a terminal, so its ReadKey waits for the key sent below.
        var program = Path.Combine(AppContext.BaseDirectory, "ComponentsScanner.dll");
        // Runs quietly, returns the child's exit code, runs the given command, and sends the
        // session log to /dev/null.
        using var process = Process.Start(new ProcessStartInfo("script", new[] { "-qec", $"dotnet \"{program}\" -h", "/dev/null" })
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        // The key is sent before reading so ReadToEnd is not left waiting on a program that waits
        // for input.
        process.StandardInput.Write('x');
        process.StandardInput.Flush();
        var output = process.StandardOutput.ReadToEnd();
        // Fails instead of hanging if the program has not exited after 60 seconds.
        Assert.True(process.WaitForExit(60000));

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("ComponentsScanner 1.0.0.0", output);
        Assert.Contains("ComponentsScanner <hive path>", output);
    }
}
