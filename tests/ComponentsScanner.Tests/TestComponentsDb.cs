/*
 * Starts the ComponentsDb server as a separate dotnet process, shared by every test in
 * ComponentsDbTests through IClassFixture. The tests upload hives with Uploader against the
 * address that HiveBuilder's module initializer put in COMPONENTSDB_URL. A scan of a later,
 * corrupted hive then draws suggestions from the uploaded data.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Core;
using Core.Models;
using Xunit;
using static ComponentsScanner.Tests.HiveBuilder;

namespace ComponentsScanner.Tests;

/// <summary>
/// The ComponentsDB stand-in, started on the free local port that COMPONENTSDB_URL names.
/// </summary>
public sealed class ComponentsDb : IDisposable
{
    /// <summary>
    /// Chosen once per process; the environment setup reads it before the server starts.
    /// </summary>
    public static readonly int Port = FreePort();
    private readonly Process _process;

    public ComponentsDb()
    {
        // Runs ComponentsDb.dll from the test output folder, listening on the chosen loopback
        // port.
        _process = Process.Start(new ProcessStartInfo("dotnet",
            new[] { Path.Combine(AppContext.BaseDirectory, "ComponentsDb.dll"), "--urls", $"http://127.0.0.1:{Port}" })
        {
            RedirectStandardOutput = true
        })!;
        // Polls the port every 100 ms until a connection succeeds. After 300 failed tries, about
        // 30 seconds, the filter lets the SocketException escape and the constructor fails.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException) when (tries < 300)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port. The listener is stopped right away so the
    /// server process can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Stops the server once the class's tests are done and waits so the process is gone before
        // disposal returns.
        _process.Kill();
        _process.WaitForExit();
    }
}

public class ComponentsDbTests : IClassFixture<ComponentsDb>
{
    [Fact]
    public async Task UploadedHiveSuggestsTheDataOfACorruptedValue()
    {
        // Uploads a clean "qux" hive first so the server holds the correct identity for that
        // component.
        var uploaded = Components("qux");
        var hive = new ComponentsHive(uploaded.Write("upload"), false);
        Assert.True(hive.Load());
        Assert.True(await Uploader.UploadComponentsHive(new SerializableComponents(hive.LoadedHive, false)));

        var corrupted = Components("qux");
        var identity = string.Format(Identity, "qux");
        var component = corrupted.RootKey.Sub(@"DerivedData\Components\" + Component("qux"));
        // Values[0] of the component key is its identity; changing "Culture=" to "Kulture="
        // corrupts its data.
        component.Values[0] = ("identity", 3, Encoding.ASCII.GetBytes(identity.Replace("Culture=", "Kulture=")));

        var scan = await Scan.Run(corrupted.Write("corrupted"));

        var valueData = scan.Section("Corrupt Value Data").ReplaceLineEndings("\n");
        // The suggestion repeats the uploaded identity, followed by its bytes as BitConverter's
        // dash-separated hex.
        Assert.Contains($"Suggestion:\t{identity}\n         \t{BitConverter.ToString(Encoding.ASCII.GetBytes(identity))}\n", valueData);
    }

    [Fact]
    public async Task UploadWithABlankServicingStackVersionIsRefused()
    {
        var builder = Components("quux");
        // Replaces the only ServicingStackVersions value with one whose name is a single space;
        // the upload must return false.
        builder.RootKey.Sub("ServicingStackVersions").Values[0] = (" ", 1, Encoding.Unicode.GetBytes("2023/5/1:10:20:30\0"));
        var hive = new ComponentsHive(builder.Write("blank"), false);
        Assert.True(hive.Load());

        Assert.False(await Uploader.UploadComponentsHive(new SerializableComponents(hive.LoadedHive, false)));
    }
}
