/*
 * Removes an installation. It reads install-config.xml from the target directory, deletes the
 * shortcut that config names, then deletes the whole target directory. A missing or unreadable
 * config is reported and uninstalling continues without the link step. A missing link file or
 * target directory is reported rather than treated as an error. Only the directory deletion has no
 * catch, so its failure reaches the caller.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace evlalin.uiInstaller
{
    public class Uninstaller
    {
        public string TargetDirectory { get; private set; }
        /// <summary>
        /// Stays null unless ReadInstallConfig parses a valid file, which is why Run checks it with
        /// a null-conditional.
        /// </summary>
        public InstallConfig InstallConfig { get; private set; }

        public Uninstaller(string targetDirectory)
        {
            TargetDirectory = targetDirectory;
        }

        public void Run()
        {
            App.WriteLine("De-installing ... ");
            ReadInstallConfig();

            if (!string.IsNullOrEmpty(InstallConfig?.FullLinkPath))
                RemoveLinkFile();

            RemoveTargetDirectory();

            App.WriteLine("De-installation completed.");
        }

        private void ReadInstallConfig()
        {
            App.Write("Reading installation configuration ... ");
            string installConfigPath = Path.Combine(TargetDirectory, "install-config.xml");
            if (!File.Exists(installConfigPath)) { App.WriteLine("No installation configuration found."); return; }

            try
            {
                // An XML parse error throws and lands in the catch below; a well-formed document
                // that TryRead rejects produces the malformed-file message instead.
                if (InstallConfig.TryRead(XDocument.Parse(File.ReadAllText(installConfigPath)), out InstallConfig newConfig))
                {
                    InstallConfig = newConfig;
                    App.WriteLine("Done.");
                }
                else
                    App.WriteLine("Configuration file is malformed.");
            }
            catch (System.Exception)
            {
                App.WriteLine("Could not read file.");
            }
        }

        private void RemoveLinkFile()
        {
            App.Write("Removing link file at `{0}' ... ", InstallConfig.FullLinkPath);
            // A missing link file is reported and skipped so the directory removal still runs.
            if (!File.Exists(InstallConfig.FullLinkPath)) { App.WriteLine("No such file exists."); return; }

            try
            {
                File.Delete(InstallConfig.FullLinkPath);
                App.WriteLine("Done.");
            }
            catch (Exception e)
            {
                App.WriteLine("Failed: {0}", e.Message);
            }
        }

        private void RemoveTargetDirectory()
        {
            App.Write("Removing directory at `{0}' ... ", TargetDirectory);

            var targetDirectory = new DirectoryInfo(TargetDirectory);
            if (!targetDirectory.Exists) { App.WriteLine("No such directory exists."); return; }

            // Unlike the other steps this is not caught, so a failed deletion propagates out of
            // Run.
            DirectoryTools.DeleteDirectory(targetDirectory);

            App.WriteLine("Done.");
        }
    }
}
