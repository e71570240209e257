using System.Reflection;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelveRia;

public class DownloadForm : Form
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Valbetra", "logs", "stub.log");
    private static readonly string TempDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Valbetra", "downloads");

    // VALBETRA_DOWNLOAD_SERVER, when set, points the download server's addresses at another host.
    private static readonly string DownloadServer =
        Environment.GetEnvironmentVariable("VALBETRA_DOWNLOAD_SERVER") ?? "https://downloads.example";
    private static readonly string FallbackDownloadUrl = DownloadServer + "/ValbetraClientSetup.exe";
    private static readonly string VersionUrl = DownloadServer + "/version-dev.json";
    private const string InstallerFileName = "ValbetraClientSetup.exe";

    private static readonly Color BackgroundColor = Color.White;
    private static readonly Color AccentColor = Color.FromArgb(66, 133, 244);
    private static readonly Color TextColor = Color.FromArgb(32, 33, 36);
    private static readonly Color SubtextColor = Color.FromArgb(95, 99, 104);

    private readonly PictureBox _logoBox;
    private readonly Label _brandLabel;
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Label _progressLabel;
    private CancellationTokenSource? _cts;
    private bool _downloadComplete;
    public int ExitCode { get; private set; }

    public DownloadForm()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        Directory.CreateDirectory(TempDir);
        Log("=== PelveRia Started ===");

        Text = "Valbetra";
        ClientSize = new Size(LogicalToDeviceUnits(400), LogicalToDeviceUnits(260));
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = false;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = BackgroundColor;
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            // Ignore icon extraction failures.
        }

        // Create logo from embedded PNG
        int logoSize = LogicalToDeviceUnits(64);
        _logoBox = new PictureBox
        {
            Size = new Size(logoSize, logoSize),
            Location = new Point((ClientSize.Width - logoSize) / 2, LogicalToDeviceUnits(30)),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        try
        {
            // The image reads from its stream for as long as it lives: leave the stream open.
            var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("PelveRia.master_icon.png");
            if (stream != null)
            {
                _logoBox.Image = Image.FromStream(stream);
            }
        }
        catch
        {
            // Ignore image load failures.
        }
        
        _brandLabel = new Label
        {
            Text = "Valbetra",
            Font = new Font("Segoe UI", 20f, FontStyle.Regular),
            ForeColor = TextColor,
            AutoSize = true,
            BackColor = Color.Transparent
        };

        _statusLabel = new Label
        {
            Text = "Downloading...",
            Font = new Font("Segoe UI", 10f),
            ForeColor = SubtextColor,
            AutoSize = true,
            BackColor = Color.Transparent
        };

        int progressInset = LogicalToDeviceUnits(50);
        _progressBar = new ProgressBar
        {
            Location = new Point(progressInset, LogicalToDeviceUnits(180)),
            Size = new Size(ClientSize.Width - (2 * progressInset), LogicalToDeviceUnits(8)),
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = 100,
            Value = 0
        };

        _progressLabel = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = SubtextColor,
            AutoSize = true,
            BackColor = Color.Transparent
        };

        Controls.Add(_logoBox);
        Controls.Add(_brandLabel);
        Controls.Add(_statusLabel);
        Controls.Add(_progressBar);
        Controls.Add(_progressLabel);

        CenterLabel(_brandLabel, LogicalToDeviceUnits(100));
        CenterLabel(_statusLabel, LogicalToDeviceUnits(145));
        CenterLabel(_progressLabel, LogicalToDeviceUnits(195));

        Load += async (s, e) => await StartDownload();
        FormClosing += OnFormClosing;
    }

    // Mono's Windows Forms has no Control.LogicalToDeviceUnits: scale by the screen's DPI.
    private new int LogicalToDeviceUnits(int value)
    {
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        return (int)(value * graphics.DpiX / 96);
    }

    private void CenterLabel(Label label, int y)
    {
        label.Location = new Point((ClientSize.Width - label.PreferredWidth) / 2, y);
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // If download is still in progress and user closes window, cancel
        if (!_downloadComplete && _cts != null && !_cts.IsCancellationRequested)
        {
            Log("User closed window - cancelling download");
            _cts.Cancel();
            _downloadComplete = true;
            ExitCode = 1;
        }
    }

    private void UpdateUI(string status, int? progress = null, string? progressText = null)
    {
        try
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => UpdateUI(status, progress, progressText)));
                return;
            }

            _statusLabel.Text = status;
            CenterLabel(_statusLabel, LogicalToDeviceUnits(145));

            if (progress.HasValue)
            {
                _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Value = Math.Min(progress.Value, 100);
            }

            if (progressText != null)
            {
                _progressLabel.Text = progressText;
                CenterLabel(_progressLabel, LogicalToDeviceUnits(195));
            }
        }
        catch
        {
            // Ignore UI update failures.
        }
    }

    private void SetMarquee()
    {
        try
        {
            if (InvokeRequired)
            {
                Invoke(new Action(SetMarquee));
                return;
            }
            _progressBar.Style = ProgressBarStyle.Marquee;
            _progressBar.MarqueeAnimationSpeed = 30;
            _progressLabel.Text = "";
        }
        catch
        {
            // Ignore marquee failures.
        }
    }

    private async Task StartDownload()
    {
        _cts = new CancellationTokenSource();
        string installerPath = Path.Combine(TempDir, InstallerFileName);
        string? expectedSha256 = null;
        string downloadUrl = FallbackDownloadUrl;

        try
        {
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("User-Agent", "PelveRia/1.0");

            // Fetch version info from server
            Log("Fetching version info...");
            var versionInfo = await FetchVersionInfoAsync(httpClient, _cts.Token);
            if (versionInfo != null)
            {
                expectedSha256 = versionInfo.Sha256;
                if (!string.IsNullOrEmpty(versionInfo.DownloadUrl))
                {
                    downloadUrl = versionInfo.DownloadUrl;
                }
            }

            if (!string.IsNullOrEmpty(expectedSha256))
            {
                Log("Expected SHA256: " + expectedSha256);
            }
            else
            {
                Log("No SHA256 checksum available, will skip verification");
            }

            Log("Downloading from: " + downloadUrl);
            UpdateUI("Downloading...", 0, "0%");

            using var response = await httpClient.GetAsync(downloadUrl, 
                HttpCompletionOption.ResponseHeadersRead, _cts.Token);
            
            response.EnsureSuccessStatusCode();
            
            var totalBytes = response.Content.Headers.ContentLength ?? 0;
            Log($"Download size: {totalBytes / 1024 / 1024} MB");

            long downloadedBytes = 0;
            var stopwatch = Stopwatch.StartNew();

            using (var contentStream = await response.Content.ReadAsStreamAsync(_cts.Token))
            using (var fileStream = new FileStream(installerPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                byte[] buffer = new byte[81920];
                int bytesRead;
                var lastUpdate = DateTime.MinValue;

                while ((bytesRead = await contentStream.ReadAsync(buffer, _cts.Token)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), _cts.Token);
                    downloadedBytes += bytesRead;

                    // Update UI at most every 100ms to avoid freezing
                    if ((DateTime.Now - lastUpdate).TotalMilliseconds > 100)
                    {
                        lastUpdate = DateTime.Now;
                        int progress = totalBytes > 0 ? (int)((downloadedBytes * 100) / totalBytes) : 0;
                        UpdateUI("Downloading...", progress, $"{progress}%");
                    }
                }

                await fileStream.FlushAsync(_cts.Token);
            }

            Log($"Download complete: {downloadedBytes} bytes in {stopwatch.Elapsed.TotalSeconds:F1}s");
            UpdateUI("Verifying...", 100, "");
            await Task.Delay(500, _cts.Token);

            // Verify file size
            var fileInfo = new FileInfo(installerPath);
            if (fileInfo.Length < 1048576) // Less than 1MB
            {
                Log($"ERROR: Downloaded file too small: {fileInfo.Length} bytes");
                UpdateUI("Download failed", 0, "");
                ExitCode = 1;
                await Task.Delay(3000);
                _downloadComplete = true;
                Close();
                return;
            }

            // Verify file integrity with SHA256 checksum (if available)
            if (!string.IsNullOrEmpty(expectedSha256))
            {
                UpdateUI("Verifying integrity...", 100, "");
                string actualSha256 = ComputeFileSha256(installerPath);
                Log("SHA256 expected: " + expectedSha256);
                Log("SHA256 actual:   " + actualSha256);

                if (actualSha256 != expectedSha256)
                {
                    Log("ERROR: SHA256 checksum mismatch - file may be corrupted or tampered");
                    UpdateUI("Verification failed", 0, "File corrupted");
                    ExitCode = 1;
                    await Task.Delay(3000);
                    _downloadComplete = true;
                    try { File.Delete(installerPath); } catch { }
                    Close();
                    return;
                }

                Log("SHA256 verified successfully");
            }

            // Run installer silently
            Log("Running installer silently...");
            SetMarquee();
            UpdateUI("Installing...");

            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /FORCECLOSEAPPLICATIONS /CLEANINSTALL /LOG=\"C:\\ProgramData\\Valbetra\\logs\\installer.log\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = TempDir
            };

            Log("Starting: " + installerPath + " " + psi.Arguments);
            using var process = Process.Start(psi);

            if (process == null)
            {
                Log("ERROR: Failed to start installer");
                UpdateUI("Installation failed");
                ExitCode = 1;
                await Task.Delay(3000);
                _downloadComplete = true;
                Close();
                return;
            }

            Log($"Installer started with PID {process.Id}");

            // Poll progress file from installer
            string progressFile = Path.Combine(Path.GetDirectoryName(LogPath)!, "install_progress.txt");
            string lastStatus = "";
            while (!process.HasExited)
            {
                try
                {
                    if (File.Exists(progressFile))
                    {
                        string status = File.ReadAllText(progressFile).Trim();
                        if (!string.IsNullOrEmpty(status) && status != lastStatus)
                        {
                            lastStatus = status;
                            UpdateUI(status);
                            Log("Progress: " + status);
                        }
                    }
                }
                catch { }
                await Task.Delay(300, _cts.Token);
            }
            try { File.Delete(progressFile); } catch { }

            await process.WaitForExitAsync(_cts.Token);
            ExitCode = process.ExitCode;
            Log($"Installer exited with code: {ExitCode}");

            if (ExitCode == 0)
            {
                UpdateUI("Complete!");
                Log("Installation complete");
                await Task.Delay(1500); // Show Complete! briefly
            }
            else
            {
                UpdateUI("Installation finished");
                Log($"Installation finished with code {ExitCode}");
                await Task.Delay(2000);
            }

            // Close the form
            _downloadComplete = true;
            Invoke(new Action(Close));
        }
        catch (OperationCanceledException)
        {
            Log("Download cancelled by user");
            ExitCode = 1;
            _downloadComplete = true;
        }
        catch (HttpRequestException ex)
        {
            Log("Download failed: " + ex.Message);
            UpdateUI("Connection failed", 0, "Check your internet");
            ExitCode = 1;
            await Task.Delay(5000);
            _downloadComplete = true;
            Invoke(new Action(Close));
        }
        catch (Exception ex)
        {
            Log("ERROR: " + ex.Message);
            UpdateUI("Something went wrong", 0, "");
            ExitCode = 1;
            await Task.Delay(5000);
            _downloadComplete = true;
            Invoke(new Action(Close));
        }
        finally
        {
            // Clean up installer whenever the run did not succeed
            if (ExitCode != 0 && File.Exists(installerPath))
            {
                try { File.Delete(installerPath); } catch { }
            }
        }
    }

    private static void Log(string message)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}";
        try
        {
            File.AppendAllText(LogPath, line + Environment.NewLine);
        }
        catch
        {
            // Ignore logging failures
        }
    }

    private sealed record VersionInfo(string? Sha256, string? DownloadUrl);

    /// <summary>
    /// Fetches version info from the server.
    /// </summary>
    private static async Task<VersionInfo?> FetchVersionInfoAsync(HttpClient client, CancellationToken ct)
    {
        try
        {
            var json = await client.GetStringAsync(VersionUrl, ct);
            using var doc = JsonDocument.Parse(json);
            
            if (doc.RootElement.TryGetProperty("windows", out var windows))
            {
                string? sha256 = null;
                string? downloadUrl = null;
                
                if (windows.TryGetProperty("sha256", out var shaProp))
                {
                    sha256 = shaProp.GetString()?.ToLowerInvariant();
                }
                
                if (windows.TryGetProperty("downloadUrl", out var urlProp))
                {
                    downloadUrl = urlProp.GetString();
                }
                
                return new VersionInfo(sha256, downloadUrl);
            }
        }
        catch (Exception ex)
        {
            Log("Warning: Could not fetch version info: " + ex.Message);
        }
        
        return null;
    }

    /// <summary>
    /// Computes SHA256 hash of a file.
    /// </summary>
    private static string ComputeFileSha256(string filePath)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        byte[] hash = sha256.ComputeHash(stream);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}
