/*
 * Talks to the download API over HTTP. It resolves a version if none was given and creates a
 * random folder under the system temp path. It then fetches the optional XML install configuration
 * and the program's zip archive, unpacking every entry into that folder. Run creates the HTTP
 * client and fills Version, TemporaryDirectory and InstallConfig, so it must run before those are
 * used or before Get or GetHelperExecutable is called. Every request goes through Get, which logs
 * it and turns network failures, unexpected status codes and unexpected content types into
 * InstallerException, optionally reporting a 404 as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace evlalin.uiInstaller
{
    public class Downloader
    {
        public string Version { get; private set; }
        public string TemporaryDirectory { get; private set; }
        public string ApiProtocol { get; private set; }
        public string ApiHost { get; private set; }
        public string ProgramName { get; private set; }
        public int ApiPort { get; private set; }
        public InstallConfig InstallConfig { get; private set; }

        /// <summary>
        /// Created on the first GetHelperExecutable call and reused for later helper downloads; it
        /// is a separate folder from TemporaryDirectory.
        /// </summary>
        private string ToolsDirectory;
        /// <summary>
        /// Null until InitializeClient runs inside Run.
        /// </summary>
        private HttpClient HttpClient;

        public Downloader(
            string apiProtocol,
            string apiHost,
            string programName,
            int apiPort = 0,
            string version = null)
        {
            ApiProtocol = apiProtocol;
            ApiHost = apiHost;
            ApiPort = apiPort;
            ProgramName = programName;
            Version = version;
        }

        public async Task Run()
        {
            App.WriteLine("Downloading new program version ...");

            InitializeClient();

            // The server is asked only when no version was passed to the constructor.
            if (Version == null)
                await FindVersion();

            CreateTemporaryDirectory();

            // The install configuration is fetched before the archive, and both use the resolved
            // Version in their request paths.
            await DownloadInstallConfig();
            await PerformPrimaryDownload();
        }

        /// <summary>
        /// Fetches a helper tool by name. A 404 yields null. An executable response is saved as
        /// install-{name}.exe in the tools folder. A zip is unpacked into its own random subfolder,
        /// and the first .exe among its top-level files is returned, or null if there is none.
        /// </summary>
        public async Task<string> GetHelperExecutable(string name)
        {
            InitializeToolsDirectoryIfNeccessary();

            var response = await Get(
                string.Format("api/tools/{0}", name),
                soft404: true,
                allowableContentTypes: new [] {
                    "application/vnd.microsoft.portable-executable",
                    "application/x-msdownload",
                    "application/zip",
                    "application/x-zip-compressed"
                });

            if (response == null)
                return null;

            // Chooses how to store the body by its exact media type string.
            switch (response.Content.Headers.ContentType.MediaType)
            {
                case "application/vnd.microsoft.portable-executable":
                case "application/x-msdownload":
                    var tempFile = Path.Combine(ToolsDirectory, $"install-{name}.exe");

                    using (var fileStream = File.Create(tempFile))
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        await stream.CopyToAsync(fileStream);
                    }

                    return tempFile;

                case "application/zip":
                case "application/x-zip-compressed":
                    var subDirectory = Path.Combine(ToolsDirectory, Path.GetRandomFileName());

                    Directory.CreateDirectory(subDirectory);

                    await UnzipResponse(response.Content, subDirectory);
                
                    // Directory.GetFiles is not recursive here, so an executable inside a folder
                    // of the archive is not found.
                    return Directory.GetFiles(subDirectory)
                                    .FirstOrDefault(file => file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    
                default:
                    throw new Exception("bad content type: " + response.Content.Headers.ContentType.MediaType);
            }
        }

        private void InitializeClient()
        {
            HttpClient = new HttpClient();
            // Applies to each whole request. GetAsync reads the full body before returning, so a
            // slow archive download counts against the ten minutes.
            HttpClient.Timeout = TimeSpan.FromMinutes(10);

            if (ApiPort == 0)
                 HttpClient.BaseAddress = new Uri(ApiProtocol + "://" + ApiHost          );
            else HttpClient.BaseAddress = new Uri(ApiProtocol + "://" + ApiHost + ":" + ApiPort);
        }

        private async Task FindVersion()
        {
            var response = await Get(
                string.Format("api/download/{0}/version", ProgramName),
                soft404: false,
                allowableContentTypes: new [] { "text/plain" });

            // Accepts only bodies of 1 to 255 bytes. A missing Content-Length (null) passes both
            // checks, since lifted comparisons with null are false.
            if (response.Content.Headers.ContentLength == 0)
                throw new InstallerException("Content length of version response is zero.");

            if (response.Content.Headers.ContentLength > 255)
                throw new InstallerException("Content length of version response is greater than 255.");

            try
            {
                // The body text becomes the version placed in the later request paths.
                Version = await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
                throw new InstallerException("Failed to read version string from response content.");
            }
        }

        /// <summary>
        /// Uses a random name under the system temp folder. The listed I/O failures become
        /// InstallerException, and other exceptions propagate.
        /// </summary>
        private void CreateTemporaryDirectory()
        {
                var tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                try
                {
                    Directory.CreateDirectory(tempDir);
                }
                catch (Exception ex)
                    when (ex is IOException || ex is UnauthorizedAccessException || ex is PathTooLongException || ex is NotSupportedException || ex is DirectoryNotFoundException)
                {
                    throw new InstallerException("Failed to create temporary directory.");
                }

                TemporaryDirectory = tempDir;
            }

        /// <summary>
        /// Unpacks straight into TemporaryDirectory, so CreateTemporaryDirectory must have run
        /// first.
        /// </summary>
        private async Task PerformPrimaryDownload()
        {
            var response = await Get(
                string.Format("api/download/{0}/{1}", ProgramName, Version),
                soft404: false,
                allowableContentTypes: new [] {
                    "application/zip",
                    "application/octet-stream",
                    "application/x-zip-compressed"
                });

            await UnzipResponse(response.Content, TemporaryDirectory);
        }

        /// <summary>
        /// Any exception while reading the stream, opening the archive or writing an entry,
        /// including an InstallerException from Sanitize, is rethrown as an InstallerException
        /// carrying only the original message.
        /// </summary>
        private async Task UnzipResponse(HttpContent content, string targetDirectory)
        {
            App.WriteLine("Unpacking response ...");

            try
            {
                using (var stream = await content.ReadAsStreamAsync())
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true))
                {
                    foreach (var entry in archive.Entries)
                    {
                        await WriteFile(entry, targetDirectory);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InstallerException("Failed to decode download response content as valid PK-Zip file: {0}", ex.Message);
            }
        }

        private async Task WriteFile(ZipArchiveEntry entry, string targetDirectory)
        {
            // Sanitize drops empty parts, . and .. parts, and parts ending in a colon before the
            // join. For example, ../x/./y.txt becomes x\y.txt under targetDirectory.
            var destinationPath = Path.Combine(targetDirectory, Sanitize(entry.FullName));

            App.Write("  Unpacking `{0}' ... ", entry.FullName);

            await Task.Run(async () => {
                // An empty Name marks a folder entry, whose full name ends in a separator, so only
                // its directory needs to be created.
                if (entry.Name == "")
                {
                    Directory.CreateDirectory(destinationPath);
                    return;
                }

                // Archives need not contain folder entries, so the parent folders of a nested file
                // may not exist yet.
                CreateNeccessaryDirectories(destinationPath);

                using (var stream = entry.Open())
                using (var fs = File.OpenWrite(destinationPath))
                {
                    await stream.CopyToAsync(fs);
                }
            });

            App.WriteLine("Done");
        }

        private async Task DownloadInstallConfig()
        {
            var response = await Get(
                string.Format("api/download/{0}/{1}/install-config", ProgramName, Version),
                soft404: true,
                allowableContentTypes: new [] {
                    "application/xml",
                    "text/xml"
                });

            if (response == null)
            {
                App.WriteLine("WARNING: Install configuration not found.");
                return;
            }

            try
            {
                var str = await response.Content.ReadAsStringAsync();
                var doc = XDocument.Parse(str);
                InstallConfig config;

                if (evlalin.uiInstaller.InstallConfig.TryRead(doc, out config))
                {
                    this.InstallConfig = config;
                    return;
                }
                else
                {
                    App.WriteLine("WARNING: Install configuration not well formed.");
                    return;
                }
            }
            catch (Exception ex)
            {
                throw new InstallerException("Failed to decode install configuration as valid XML: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Params overload that forwards to the enumerable version; the cast selects that overload
        /// instead of calling itself again.
        /// </summary>
        public async Task<HttpResponseMessage> Get(string path, bool soft404, params string[] allowableContentTypes)
        {
            return await Get(path, soft404, (IEnumerable<string>)allowableContentTypes);
        }
        /// <summary>
        /// Returns the response only for status 200 with a media type matching one of
        /// allowableContentTypes, ignoring case. A 404 returns null only when soft404 is set, and
        /// any other status throws. The response is not disposed here, because the caller reads its
        /// content.
        /// </summary>
        public async Task<HttpResponseMessage> Get(string path, bool soft404, IEnumerable<string> allowableContentTypes)
        {
            HttpResponseMessage response;

            App.Write("GET {0}{1} ... ", HttpClient.BaseAddress, path);

            try
            {
                response = await HttpClient.GetAsync(path);
            }
            catch (Exception ex)
            {
                App.WriteLine("Request failed to complete.");

                // Keeps the original exception as the inner exception; this covers DNS, connection
                // and timeout failures.
                throw new InstallerException(ex, "Download failed: {0}", ex.Message);
            }

            App.WriteLine("{0} ({1})", (int)response.StatusCode, response.Content.Headers.ContentType);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (soft404 && response.StatusCode == HttpStatusCode.NotFound)
                    return null;

                throw new InstallerException("Unexpected response status code `{0}' when attempting to download.", (int)response.StatusCode);
            }

            // An empty allowableContentTypes list rejects every response.
            if (allowableContentTypes.Any(contentType => string.Compare(response.Content.Headers.ContentType.MediaType, contentType, StringComparison.OrdinalIgnoreCase) == 0) == false)
                throw new InstallerException("Unexpected response content type `{0}' when attempting to download.", response.Content.Headers.ContentType?.MediaType ?? "");

            return response;
        }

        /// <summary>
        /// Splits on both separator characters and keeps only ordinary names. For example,
        /// C:/dir/../a.txt gives dir\a.txt on Windows, because .. is dropped rather than resolved.
        /// A path with no usable part, such as ../, throws.
        /// </summary>
        private string Sanitize(string filePath)
        {
            var components = new List<string>();

            foreach (var component in filePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            {
                if (component == "" || component == ".." || component == "." || component.EndsWith(":"))
                    continue;

                components.Add(component);
            }

            if (components.Count == 0)
                throw new InstallerException("Could not sanitize archive entry file path `{0}'", filePath);

            return string.Join(Path.DirectorySeparatorChar.ToString(), components);
        }

        /// <summary>
        /// Creates the folders above filePath by dropping its last part; a bare file name with no
        /// separator needs nothing.
        /// </summary>
        private void CreateNeccessaryDirectories(string filePath)
        {
            var parts = filePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (parts.Length <= 1)
                return;

            var dirs = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Take(parts.Length - 1));
                
            if (Directory.Exists(dirs) == false)
                Directory.CreateDirectory(dirs);
        }

        /// <summary>
        /// The folder is created once per Downloader, and later calls reuse it.
        /// </summary>
        private void InitializeToolsDirectoryIfNeccessary()
        {
            if (ToolsDirectory != null)
                return;

            var tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            try
            {
                Directory.CreateDirectory(tempDir);
            }
            catch (Exception ex)
                when (ex is IOException || ex is UnauthorizedAccessException || ex is PathTooLongException || ex is NotSupportedException || ex is DirectoryNotFoundException)
            {
                throw new InstallerException("Failed to create temporary directory.");
            }

            ToolsDirectory = tempDir;
        }
    }
}
