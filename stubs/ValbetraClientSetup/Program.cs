// Stand-in for the Valbetra client setup, a host program that can't be had here. It installs
// nothing: it writes its steps one at a time to install_progress.txt, where PelveRia reads them,
// and exits 0, or with the code in VALBETRA_SETUP_EXIT_CODE when that is set.
using System;
using System.IO;
using System.Threading;

static class Program
{
    static int Main()
    {
        string progressFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Valbetra", "logs", "install_progress.txt");
        foreach (string step in new[] { "Extracting files...", "Installing Valbetra...", "Finishing up..." })
        {
            File.WriteAllText(progressFile, step);
            Thread.Sleep(1000);
        }
        int.TryParse(Environment.GetEnvironmentVariable("VALBETRA_SETUP_EXIT_CODE"), out int exitCode);
        return exitCode;
    }
}
