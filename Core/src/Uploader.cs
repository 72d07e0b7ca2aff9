/*
 * Uploads a components object to a submissions endpoint as gzip-compressed JSON in a single POST.
 * The object is serialised straight into a gzip stream over a pooled memory stream, which is then
 * rewound and sent as the request body, while a send-progress handler ticks a console progress
 * bar. A Sentry transaction times the gzip and upload steps. It is finished on any reply, or with
 * the exception on failure. Apart from a null argument, which throws, every outcome returns a
 * bool.
 */
using Core.Models;
using Microsoft.IO;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using Sentry;
using System.Net.Http.Handlers;
using ShellProgressBar;
using System.Net.Http.Headers;

namespace Core
{
    public static class Uploader
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly RecyclableMemoryStreamManager manager = new();
        /// <summary>
        /// The COMPONENTSDB_URL environment variable, read once when the class is first used,
        /// overrides the base address; /Submissions is appended in either case.
        /// </summary>
        private static readonly string url = (Environment.GetEnvironmentVariable("COMPONENTSDB_URL") ?? "https://componentsdb.jalririo.com/api") + "/Submissions";
        private static HttpClient _client;

        public static async Task<bool> UploadComponentsHive(SerializableComponents? hive)
        {
            if (hive == null)
                throw new ArgumentNullException(nameof(hive));

            var uploadTransaction = SentrySdk.StartTransaction("upload", "upload-hive");
            Logger.Debug("Starting upload of hive to ComponentsDB");

            try
            {
                using var handler = new ProgressMessageHandler();
                handler.InnerHandler = new SocketsHttpHandler();


                var opts = new ProgressBarOptions()
                {
                    ProgressCharacter = '#',
                    ProgressBarOnBottom = false,
                    DisplayTimeInRealTime = false,
                    ForegroundColor = ConsoleColor.White
                };
                using var progressBar = new ProgressBar(100, "Uploading...", opts);



                handler.HttpSendProgress += (sender, e) => {
                    progressBar.Tick(e.ProgressPercentage);
                };

                // Reassigned on each call, so the client wraps this call's handler and therefore
                // ticks this call's progress bar.
                _client = new HttpClient(handler);
                _client.Timeout = TimeSpan.FromMinutes(5);


                var uri = new Uri(url);

                Logger.Debug("Creating gzip of hive JSON");
                await using var memoryStream = manager.GetStream("ComponentsJsonGzip");

                var jsonSpan = uploadTransaction.StartChild("convert-to-gzip-json");
                // leaveOpen is true, so memoryStream stays usable after the gzip stream is
                // disposed. Closing these writers at the end of the block flushes the gzip
                // trailer, so the body is complete before it is rewound.
                await using (var gzip =
                             new GZipStream(memoryStream, CompressionMode.Compress, true))
                await using (var streamWriter = new StreamWriter(gzip))
                using (var writer = new JsonTextWriter(streamWriter))
                {
                    var serializer = new JsonSerializer
                    {
                        Formatting = Formatting.None,
                    };

                    serializer.Serialize(writer, hive);
                }

                jsonSpan.Finish();

                // Without rewinding, StreamContent would read from the end of the stream and send
                // an empty body.
                memoryStream.Position = 0;
                using var content = new StreamContent(memoryStream);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // The content type stays JSON, and the encoding header tells the server to
                // decompress the body first.
                content.Headers.ContentEncoding.Add("gzip");

                Logger.Debug($"Sending POST request to {uri}");
                var uploadSpan = uploadTransaction.StartChild("do-upload");
                var response = await _client.PostAsync(uri, content).ConfigureAwait(false);
                progressBar.Dispose();
                uploadSpan.Finish();

                uploadTransaction.Finish();

                if (response.IsSuccessStatusCode)
                {
                    Logger.Debug("Successfully uploaded COMPONENTS hive");
                    return true;
                }

                // On a non-success status, the reply body is logged as the server's error text.
                var message = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error("Failed to submit components data with error: \"" + message + "\"");
                return false;
            }
            catch (HttpRequestException e) when (e.Message.Contains("No such host is known"))
            {
                // Only the host of the same submissions URL is named, so the warning omits the
                // path.
                var host = new Uri(url).Host;
                Logger.Warn($"Could not connect to {host} to upload the hive.\nThis may be due to an internet connection problem or temporary unavailability of the database server.");
                uploadTransaction.Finish(e);
                return false;

            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to submit components data");
                uploadTransaction.Finish(e);
                return false;
            }
        }
    }
}
