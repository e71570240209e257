using System.Diagnostics;
using static PelveRia.Tests.Harness;

namespace PelveRia.Tests;

public class JobTests
{
    [Fact]
    public void Start_DownloadsVerifiesAndInstalls_ShowingTheInstallersProgress()
    {
        string url = FreeServerUrl();
        using var server = ServeSetup(url);

        var (exitCode, log) = Run(url);

        Assert.Equal(0, exitCode);
        Assert.Contains("SHA256 verified successfully", log);
        var progress = log.Split('\n').Where(line => line.Contains(" - Progress: "))
            .Select(line => line.Substring(line.IndexOf("Progress: ") + 10).Trim());
        Assert.Equal(new[] { "Extracting files...", "Installing Valbetra...", "Finishing up..." }, progress);
        Assert.Contains("Installer exited with code: 0", log);
    }

    [Fact]
    public void Install_FailingInstaller_ItsExitCodeIsTheProgramsExitCode()
    {
        string url = FreeServerUrl();
        using var server = ServeSetup(url);

        var (exitCode, log) = Run(url, setupExitCode: "3");

        Assert.Equal(3, exitCode);
        Assert.Contains("Installation finished with code 3", log);
    }

    [Fact]
    public void Cancel_ClosingTheWindowWhileInstalling_ExitsWithCode1()
    {
        string url = FreeServerUrl();
        using var server = ServeSetup(url);
        using var windowManager = Process.Start("openbox");

        var (exitCode, log) = Run(url, whileRunning: () =>
        {
            WaitFor(() => ReadLog().Contains("Installer started"));
            Process.Start("wmctrl", "-c Valbetra").WaitForExit();
        });
        windowManager.Kill();
        // The cancelled run leaves its installer running: end it before the next run.
        Process.Start("pkill", "-f ValbetraClientSetup.exe").WaitForExit();

        Assert.Equal(1, exitCode);
        Assert.Contains("User closed window - cancelling download", log);
    }
}
