/*
 * Drives the built program end to end through the harness. Each test picks a free loopback port
 * and serves a setup there, with or without a version-dev.json. It then runs the program against
 * that address and checks its exit code and the lines it logged. The cases are a full install, the
 * installer's exit code passed through, a cancel by closing the window, the version info's
 * download URL and its absence, a too-small file or wrong checksum, and an unreachable server or a
 * setup that can't start. Every run shares one log and one progress file under common application
 * data, which Run deletes before each start.
 */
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
        Assert.Contains("Download complete: 2097152 bytes", log);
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
        // openbox runs so that wmctrl can find the window and close it by title.
        using var windowManager = Process.Start("openbox");

        var (exitCode, log) = Run(url, whileRunning: () =>
        {
            // Polls up to 300 times at 100 ms, about 30 s, so the close lands while the installer
            // runs.
            WaitFor(() => ReadLog().Contains("Installer started"));
            Process.Start("wmctrl", "-c Valbetra").WaitForExit();
        });
        windowManager.Kill();
        // The cancelled run leaves its installer running: end it before the next run.
        Process.Start("pkill", "-f ValbetraClientSetup.exe").WaitForExit();

        Assert.Equal(1, exitCode);
        Assert.Contains("User closed window - cancelling download", log);
    }

    [Fact]
    public void VersionInfo_ItsDownloadUrlIsFollowed_WithoutItTheFallbackSkipsVerification()
    {
        string url = FreeServerUrl();
        // With the setup under another name, the logged address shows that the version info's
        // downloadUrl was followed.
        using (ServeSetup(url, name: "ValbetraClientSetup-2.0.exe"))
        {
            var (exitCode, log) = Run(url);
            Assert.Equal(0, exitCode);
            Assert.Contains($"Downloading from: {url}/ValbetraClientSetup-2.0.exe", log);
        }

        url = FreeServerUrl();
        // No version-dev.json is served here, so the program falls back to the default name and
        // has no checksum.
        using (Serve(url, ("ValbetraClientSetup.exe", Setup())))
        {
            var (exitCode, log) = Run(url);
            Assert.Equal(0, exitCode);
            Assert.Contains("Warning: Could not fetch version info", log);
            Assert.Contains("No SHA256 checksum available, will skip verification", log);
            Assert.Contains($"Downloading from: {url}/ValbetraClientSetup.exe", log);
        }
    }

    [Fact]
    public void Verify_ASmallFileOrAnotherSha256_EndsWithCode1()
    {
        string url = FreeServerUrl();
        // 4096 bytes is under the 1 MiB floor.
        using (Serve(url, ("ValbetraClientSetup.exe", new byte[4096])))
        {
            var (exitCode, log) = Run(url);
            Assert.Equal(1, exitCode);
            Assert.Contains("ERROR: Downloaded file too small: 4096 bytes", log);
        }

        url = FreeServerUrl();
        // The served checksum differs from the setup's hash, and the rejected download must not
        // stay at InstallerPath.
        using (ServeSetup(url, sha256: new string('0', 64)))
        {
            var (exitCode, log) = Run(url);
            Assert.Equal(1, exitCode);
            Assert.Contains("SHA256 checksum mismatch", log);
            Assert.False(File.Exists(InstallerPath));
        }
    }

    [Fact]
    public void Failures_NoServerOrAnInstallerThatCantStart_EndWithCode1()
    {
        // Nothing listens on a fresh port, so the download fails.
        var (exitCode, log) = Run(FreeServerUrl());
        Assert.Equal(1, exitCode);
        Assert.Contains("Download failed: ", log);

        string url = FreeServerUrl();
        // 2 MiB of zeros passes the size check and has no checksum to fail, but it can't start as
        // a program, and the file must not be left behind.
        using (Serve(url, ("ValbetraClientSetup.exe", new byte[2 * 1024 * 1024])))
        {
            (exitCode, log) = Run(url);
            Assert.Equal(1, exitCode);
            Assert.Contains("Running installer silently...", log);
            Assert.Contains("ERROR: ", log);
            Assert.False(File.Exists(InstallerPath));
        }
    }
}
