/*
 * Installs a prepared download directory into an install directory on a background task. It checks
 * that the download directory exists, creates or empties the install directory and copies the
 * download tree across. It then optionally saves the configuration as XML, recreates a shortcut
 * and registers URL schemes. Last, it copies the running executable in as installer.exe and, if
 * that copy succeeds, writes an uninstall.bat that runs the copy with --uninstall. A missing
 * download directory or a failed directory creation raises InstallerException, while the config,
 * installer-copy, script and URL steps only report their failures and let the install go on.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Net.Http;

namespace evlalin.uiInstaller
{
    public class Installer
    {
        public Downloader Downloader { get; private set; }
        public string InstallLocation { get; private set; }
        public string DownloadLocation { get; private set; }
        /// <summary>
        /// Optional; when null, saving the configuration, creating the shortcut and registering URL
        /// schemes are all skipped.
        /// </summary>
        public InstallConfig InstallConfig { get; set; }

        /// <summary>
        /// Built on first access from the location strings and reused afterwards, so each property
        /// returns the same DirectoryInfo object every time.
        /// </summary>
        private DirectoryInfo _InstallDirectory = null;
        private DirectoryInfo _DownloadDirectory = null;

        public DirectoryInfo InstallDirectory
        {
            get
            {
                if (_InstallDirectory == null) { _InstallDirectory = new DirectoryInfo(InstallLocation); }
                return _InstallDirectory;
            }
        }

        public DirectoryInfo DownloadDirectory
        {
            get
            {
                if (_DownloadDirectory == null) { _DownloadDirectory = new DirectoryInfo(DownloadLocation); }
                return _DownloadDirectory;
            }
        }

        public Installer(string installLocation, string downloadLocation, Downloader downloader)
        {
            InstallLocation = installLocation;
            DownloadLocation = downloadLocation;
            Downloader = downloader;
        }

        /// <summary>
        /// Runs the whole sequence off the calling thread; awaiting the returned task rethrows any
        /// exception raised inside it.
        /// </summary>
        public async Task Run()
        {
            await
            Task.Run(async () => {
                // The source is checked before the install directory is touched, so a bad download
                // location leaves an existing installation unchanged.
                if (!DownloadDirectory.Exists)
                    throw new InstallerException("Download directory `{0}' does not exist.", DownloadLocation);

                // An existing install directory is emptied rather than replaced; it must be empty
                // because the copy step below does not overwrite files.
                if (!InstallDirectory.Exists)
                    CreateInstallDirectory();
                else
                    ClearInstallDirectory();

                CopyDownloadDirectoryToInstallDirectory();

                if (InstallConfig != null)
                    SaveInstallConfig();

                // A shortcut needs both a link path and an executable path; any file already at
                // the link path is deleted before the new shortcut is written there.
                if (!string.IsNullOrEmpty(InstallConfig?.FullLinkPath) && !string.IsNullOrEmpty(InstallConfig?.ExecutablePath))
                {
                    if (System.IO.File.Exists(InstallConfig.FullLinkPath))
                        System.IO.File.Delete(InstallConfig.FullLinkPath);
                    
                    CreateShortcut();
                }

                // Registration runs when at least one scheme does not match the registry;
                // comparing with true turns a null from a missing config or list into false, and
                // once triggered every registration is passed on, not only the stale ones.
                if (InstallConfig?.UrlSchemeRegistrations?.Any(registration => !registration.IsRegistered(InstallLocation)) == true)
                    await RegisterUrls();

                // The script launches installer.exe, so it is written only when copying that file
                // succeeded.
                if (CopyInstallerToInstallDirectory())
                    GenerateUninstallerScript();
            });
        }

        private void CreateInstallDirectory()
        {
            App.Write("Creating installation directory ... ");
            try
            {
                DirectoryTools.CreateDirectoryAndHideDotDirectories(InstallDirectory);
            }
            catch (Exception e)
            {
                // Only the message text is kept; the original exception is not attached as the
                // inner exception.
                throw new InstallerException("Failed to create install directory: {0}", e.Message);
            }
            App.WriteLine("Done");
        }

        private void ClearInstallDirectory()
        {
            App.Write("Clearing installation directory ... ");
            // First deletes every file at any depth, including files directly in the root, then
            // removes each top-level directory through DirectoryTools.DeleteDirectory.
            foreach (var file in InstallDirectory.EnumerateFiles("*", SearchOption.AllDirectories)) { file.Delete(); }

            foreach (var directory in InstallDirectory.EnumerateDirectories("*", SearchOption.TopDirectoryOnly))
                DirectoryTools.DeleteDirectory(directory);
            App.WriteLine("Done");
        }

        private void CopyDownloadDirectoryToInstallDirectory()
        {
            App.Write("Copying download directory to installation directory ... ");
            // The callback maps each path relative to the download root onto the install root, for
            // example a relative path lib\a.dll becomes InstallDirectory\lib\a.dll.
            DirectoryTools.ForEachInDirectory(
                DownloadDirectory,
                (bool isFile, string absolutePath, string relativePath) => {
                    string targetPath = Path.Combine(InstallDirectory.FullName, relativePath);

                    if (isFile)
                    {
                        // Without an overwrite flag File.Copy throws if the target exists, and it
                        // does not create missing parent directories, so a file's folder must
                        // already have been reported.
                        File.Copy(absolutePath, targetPath);
                    }
                    else
                    {
                        if (!Directory.Exists(targetPath))
                            Directory.CreateDirectory(targetPath);
                    }
                }
            );
            App.WriteLine("Done");
        }

        private void SaveInstallConfig()
        {
            App.Write("Saving installation configuration ... ");
            try
            {
                // Written under the file name that Uninstaller reads back; a failure here is
                // reported and the install continues.
                File.WriteAllText(Path.Combine(InstallDirectory.FullName, "install-config.xml"), InstallConfig.AsXml().ToString(SaveOptions.None));
                App.WriteLine("Done");
            }
            catch (Exception e)
            {
                App.WriteLine("Failed: {0}", e.Message);
            }
        }

        private bool CopyInstallerToInstallDirectory()
        {
            App.Write("Copying installer to installation directory ... ");
            try
            {
                // Copies the executable of the running process, so the uninstall script can later
                // start this same program with --uninstall.
                File.Copy(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,
                    Path.Combine(InstallDirectory.FullName, "installer.exe")
                );
                App.WriteLine("Done");
                return true;
            }
            catch (Exception e)
            {
                App.WriteLine("Failed: {0}", e.Message);
                return false;
            }
        }

        private void GenerateUninstallerScript()
        {
            App.Write("Creating un-installer script ... ");
            try
            {
                string installerPath = Path.Combine(InstallDirectory.FullName, "installer.exe");
                
                // Windows can only execute files if the file system location of the
                // program being executed has not been changed after it was started.
                // However, uninstalling means that the installer needs to remove its own
                // execution directory. Thus, we copy the uninstaller into a temporary
                // directory and execute it there.
                File.WriteAllText(Path.Combine(InstallDirectory.FullName, "uninstall.bat"),
                $@"@ECHO OFF
SET TEMP_FILE_NAME=%TEMP%\installer-%RANDOM%%RANDOM%%RANDOM%.exe
COPY ""{installerPath}"" ""%TEMP_FILE_NAME%""
CD \
CALL ""%TEMP_FILE_NAME%"" --uninstall
DEL ""%TEMP_FILE_NAME%""
");
                App.WriteLine("Done");
            }
            catch (Exception e)
            {
                App.WriteLine("Failed: {0}", e.Message);
            }
        }

        /// <summary>
        /// Has the directory-walk callback shape; a directory is removed with Directory.Delete,
        /// which fails unless the directory is already empty.
        /// </summary>
        private void DeleteFileOrDirectory(bool isFile, string absolutePath, string relativePath)
        {
            if (isFile)
                System.IO.File.Delete(absolutePath);
            else
                Directory.Delete(absolutePath);
        }

        /// <summary>
        /// Uses the Windows Script Host shell object to write a shortcut whose target is
        /// ExecutablePath under the install directory and whose working directory is the install
        /// directory; a null description becomes empty.
        /// </summary>
        private void CreateShortcut()
        {
            App.Write("Creating shortcut at `{0}' ... ", InstallConfig.FullLinkPath);

            IWshRuntimeLibrary.WshShell          shellClass = new IWshRuntimeLibrary.WshShellClass();
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shellClass.CreateShortcut(InstallConfig.FullLinkPath);
            shortcut.Description      = InstallConfig.LinkDescription ?? string.Empty;
            // ExecutablePath is relative to the install root, so C:\App plus bin\app.exe gives
            // C:\App\bin\app.exe; under Path.Combine an absolute ExecutablePath would replace the
            // root.
            shortcut.TargetPath       = Path.Combine(InstallDirectory.FullName, InstallConfig.ExecutablePath);
            shortcut.WorkingDirectory = InstallDirectory.FullName;
            shortcut.Save();

            App.WriteLine("Done");
        }

        private async Task RegisterUrls()
        {
            // A null helper skips all registrations without failing the install, and exceptions
            // from running the helper are only logged as a warning.
            string helperExecutable = await Downloader.GetHelperExecutable("urlSchemeRegister");
            if (helperExecutable == null)
            {
                App.WriteLine("URL scheme registration provider not available. Skipping URL registrations.");
                return;
            }

            try
            {
                UrlSchemeRegistration.Register(helperExecutable, InstallDirectory.FullName, InstallConfig.UrlSchemeRegistrations);
            }
            catch (Exception e)
            {
                App.WriteLine("WARNING: could not perform URL registrations: {0}", e.Message);
            }
        }
    }
}
