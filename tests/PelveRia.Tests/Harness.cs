using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace PelveRia.Tests;

/// <summary>
/// Runs the built PelveRia.exe under Mono, as the README starts it, against a folder
/// served on 127.0.0.1 by Python's http.server, the download server's stand-in.
/// </summary>
static class Harness
{
    static readonly string ValbetraDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valbetra");
    static readonly string LogPath = Path.Combine(ValbetraDir, "logs", "stub.log");
    static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string InstallerPath = Path.Combine(ValbetraDir, "downloads", "ValbetraClientSetup.exe");

    public static string FreeServerUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    /// <summary>Serves the files, name to content, at the address until disposed.</summary>
    public static IDisposable Serve(string url, params (string Name, byte[] Data)[] files)
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        foreach (var (name, data) in files)
        {
            File.WriteAllBytes(Path.Combine(folder, name), data);
        }
        int port = new Uri(url).Port;
        var server = Process.Start(new ProcessStartInfo("python3",
            $"-m http.server {port} --bind 127.0.0.1 --directory {folder}") { UseShellExecute = false })!;
        WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch { return false; } });
        return new Server(server, folder);
    }

    /// <summary>The client setup's stand-in, padded to 2 MiB as the form refuses one under 1 MiB.</summary>
    public static byte[] Setup()
    {
        byte[] setup = File.ReadAllBytes(Path.Combine(BinDir, "ValbetraClientSetup.exe"));
        Array.Resize(ref setup, 2 * 1024 * 1024);
        return setup;
    }

    /// <summary>
    /// Serves the setup under the name and a version-dev.json that points at it
    /// with its SHA-256 upper-cased, or with the given one.
    /// </summary>
    public static IDisposable ServeSetup(string url, string name = "ValbetraClientSetup.exe", string? sha256 = null)
    {
        byte[] setup = Setup();
        using var hash = SHA256.Create();
        sha256 ??= BitConverter.ToString(hash.ComputeHash(setup)).Replace("-", "");
        return Serve(url, (name, setup), ("version-dev.json", Encoding.UTF8.GetBytes(
            $"{{\"windows\":{{\"sha256\":\"{sha256}\",\"downloadUrl\":\"{url}/{name}\"}}}}")));
    }

    /// <summary>Runs PelveRia.exe until it exits; whileRunning is called once it has started.</summary>
    public static (int ExitCode, string Log) Run(string serverUrl, string? setupExitCode = null, Action? whileRunning = null)
    {
        File.Delete(LogPath);
        File.Delete(Path.Combine(ValbetraDir, "logs", "install_progress.txt")); // a cancelled run's
        var psi = new ProcessStartInfo("mono", Path.Combine(BinDir, "PelveRia.exe")) { UseShellExecute = false };
        psi.EnvironmentVariables["VALBETRA_DOWNLOAD_SERVER"] = serverUrl;
        if (setupExitCode != null)
        {
            psi.EnvironmentVariables["VALBETRA_SETUP_EXIT_CODE"] = setupExitCode;
        }
        using var program = Process.Start(psi)!;
        whileRunning?.Invoke();
        if (!program.WaitForExit(60000))
        {
            program.Kill();
            program.WaitForExit();
        }
        return (program.ExitCode, ReadLog());
    }

    public static string ReadLog() => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

    public static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
    }

    sealed class Server(Process process, string folder) : IDisposable
    {
        public void Dispose()
        {
            process.Kill();
            process.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
