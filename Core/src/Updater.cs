using System;
using System.Linq;
using NLog;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Core.Models;
using System.Net.Http.Handlers;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using ShellProgressBar;

namespace Core
{
    public class Updater
    {
        /// <summary>
        /// Handler and client are static, so every Updater shares them; the timeout and base
        /// address are set once here, as HttpClient rejects changes to them after a request.
        /// </summary>
        private static ProgressMessageHandler handler = new(new SocketsHttpHandler());

        private static HttpClient Client = new(handler)
        {
            Timeout = TimeSpan.FromSeconds(300),
            BaseAddress = new Uri("https://jalririo.com")
        };

        private static Logger Logger = LogManager.GetCurrentClassLogger();

        private Models.Update? update;

        private readonly ProgressBarOptions progressBarOptions;

        public string DownloadPath { get; private set; }


        private readonly string downloadDirectory = Path.Combine(Path.GetTempPath(), "jalririo");

        public Updater()
        {
            progressBarOptions = new()
            {
                ProgressCharacter = '#',
                ForegroundColor = ConsoleColor.White,
                EnableTaskBarProgress = true
            };
        }

        /// <summary>
        /// Delete the contents in the download directory (used after app auto-update)
        /// </summary>
        public void CleanupDownloads()
        {
            // Only files whose name contains "Update" are removed, which matches the names
            // DownloadUpdate gives its downloads.
            if (!Directory.Exists(downloadDirectory))
                return;

            Logger.Debug("Download directory exists - clearing up old downloads");
            var directory = new DirectoryInfo(downloadDirectory);
            foreach (var file in directory.GetFiles())
            {
                // a bit of a loose check, but it ensures we definitely aren't deleting something else
                if (!file.Name.Contains("Update")) continue;
                Logger.Debug($"Deleting {file.Name}");
                file.Delete();
            }
        }

        /// <summary>
        /// Check jalririo updates to verify that a new version of the app is available to download
        /// </summary>
        /// <param name="fileName">Update filename</param>
        /// <returns>Status of check for new version and available update metadata</returns>
        public async Task<(bool, Models.Update?)> IsUpdateAvailable(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentNullException(nameof(fileName));

            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            Logger.Debug($"Checking for updates. Currently installed version is {currentVersion}");
            HttpResponseMessage response;
            try
            {
                // fileName is relative to the base address set in the constructor.
                response = await Client.GetAsync(fileName);

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Debug($"Checking for updates failed and returned error code {response.StatusCode}");
                    Logger.Warn(
                        "Could not check for updates at this time - please ensure you are using the latest version from Jalririo.com");
                    return (false, null);
                }
            }
            catch (HttpRequestException e) when (e.Message.Contains("No such host is known"))
            {
                Logger.Warn(
                    "Could not connect to https://jalririo.com to check for updates at this time.\nThis may be due to an internet connection problem or temporary unavailability of the update servers.");
                return (false, null);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Something went wrong whilst checking for updates");
                return (false, null);
            }


            var json = await response.Content.ReadAsStringAsync();
            this.update = JsonConvert.DeserializeObject<Models.Update>(json);

            // Compares major, then minor, then patch against the assembly's Build number. Example:
            // installed 1.4.2 and offered 1.4.3 gives true; offered 1.3.9 gives false.
            if (this.update.VersionMajor > currentVersion.Major ||
                (this.update.VersionMajor == currentVersion.Major && this.update.VersionMinor > currentVersion.Minor) ||
                (this.update.VersionMajor == currentVersion.Major && this.update.VersionMinor == currentVersion.Minor && this.update.VersionPatch > currentVersion.Build))
                return (true, update);
            
            Logger.Debug("Update check sucessful. No new update available");
            return (false, null);
        }

        /// <summary>
        /// Download the available update using the URL from the available details and performs a hash check on the downloaded file
        /// </summary>
        /// <returns>Whether the download was successful or not</returns>
        public async Task<bool> DownloadUpdate()
        {
            if (update == null)
                return false;

            var downloadUri = new Uri(update.DownloadUrl);
            Logger.Debug($"Starting update download from {downloadUri}");
            // A fresh GUID per download, so FileMode.CreateNew below never collides with an
            // earlier file, and "Update" in the name lets CleanupDownloads find it.
            var fileName = $"ComponentsScannerUpdate_{Guid.NewGuid():N}.exe";
            var downloadLocation = Path.Combine(downloadDirectory, fileName);

            Directory.CreateDirectory(Path.GetDirectoryName(downloadLocation));

            EventHandler<HttpProgressEventArgs>? onProgress = null;
            try
            {
                using var progressBar = new ProgressBar(100, "Downloading update...", progressBarOptions);

                // The lambda subscribes to the shared static handler and is removed again in
                // finally, so each call ticks only its own progress bar.
                onProgress = (sender, e) =>
                {
                    progressBar.Tick(e.ProgressPercentage);
                };
                handler.HttpReceiveProgress += onProgress;

                var response = await Client.GetAsync(downloadUri);
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn($"Could not download update - server returned error {response.StatusCode}");
                    return false;
                }

                // Closes the bar explicitly before the file work; the using declaration disposes
                // it a second time on exit.
                progressBar.Dispose();
                using (var fs = new FileStream(downloadLocation, FileMode.CreateNew))
                {
                    await response.Content.CopyToAsync(fs);

                    Logger.Info("Download completed, verifying download");
                    using var sha256 = SHA256.Create();

                    var hashString = new StringBuilder();
                    // Rewinds the stream, because after the copy the position sits at the end and
                    // hashing from there would cover zero bytes.
                    fs.Position = 0;
                    var hash = sha256.ComputeHash(fs);
                    foreach (var b in hash)
                    {
                        hashString.Append(b.ToString("x2"));
                    }



                    // Hex digests are compared case-insensitively, so an upper-case expected hash
                    // still matches the lower-case x2 output.
                    if (string.Equals(hashString.ToString(), update!.Sha256, StringComparison.CurrentCultureIgnoreCase))
                    {
                        DownloadPath = downloadLocation;
                        return true;
                    }

                    Logger.Warn($"Download was corrupt, cancelling update (expected {update.Sha256}, got {hashString}");
                }

                // Reached only after a hash mismatch; the using block has already closed the
                // stream, so the delete is not blocked by our own handle.
                File.Delete(downloadLocation);
                return false;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to download and install update");
                return false;
            }
            finally
            {
                handler.HttpReceiveProgress -= onProgress;
            }
        }

        /// <param name="runningFilePath">Path to running file</param>
        /// <param name="args">Arguments to pass to running file</param>
        public void InstallUpdate(string runningFilePath, string[] args)
        {
            var processPath = Environment.ProcessPath;
            Logger.Debug($"Copying self to original location at: {processPath}");

            Logger.Debug("Starting copy loop");
            var count = 0;
            // Up to 10 tries, 500 ms apart (about 5 s), while the target is still locked by the
            // exiting process. When all 10 tries fail, the old executable is not restarted.
            while (count < 10)
            {
                try
                {

                    // FileShare.ReadWrite is needed to read our own running image while it is
                    // open.
                    using (var src = new FileStream(processPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var dst = new FileStream(runningFilePath, FileMode.Create))
                        src.CopyTo(dst);
                    break;
                }
                catch (IOException)
                {
                    count++;
                    Thread.Sleep(500);
                }
            }

            if (count == 10)
            {
                Logger.Error("Could not copy the update to " + runningFilePath + " as the file is still in use");
                return;
            }

            Logger.Debug("Copy completed, restarting app from original location " + runningFilePath);
            Process.Start(new ProcessStartInfo
            {
                Arguments = string.Join(" ", args.Select(arg => $"\"{arg}\"")),
                FileName = runningFilePath,
                UseShellExecute = true
            });
        }
    }
}
