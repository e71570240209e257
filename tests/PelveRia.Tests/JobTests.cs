using static PelveRia.Tests.Harness;

namespace PelveRia.Tests;

public class JobTests
{
    [Fact]
    public void Start_DownloadsVerifiesAndInstalls_ExitingWithTheInstallersCode()
    {
        byte[] setup = Setup();
        string url = FreeServerUrl();
        using var server = Serve(url, ("ValbetraClientSetup.exe", setup),
            ("version-dev.json", VersionInfo(Sha256(setup), url + "/ValbetraClientSetup.exe")));

        var (exitCode, log) = Run(url);

        Assert.Equal(0, exitCode);
        Assert.Contains("SHA256 verified successfully", log);
        Assert.Contains("Installer exited with code: 0", log);
    }
}
