/*
 * Holds the installer's process-wide settings as static properties, fills them from command-line
 * switches at startup, and runs the install or uninstall flow from them. OnStartup parses the
 * arguments before creating the logger, so a --log-location switch decides where the log file
 * goes. RunInstall hands the settings to a Downloader. It then passes the downloaded temporary
 * directory and any fetched InstallConfig to an Installer, and may launch the installed executable
 * afterwards. All progress text goes through Write, which sends it to the console, to the main
 * window if one exists, and to the logger if one was created.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace evlalin.uiInstaller
{
    public partial class App : Application
    {
        // Configuration
        public static string ApiHost { get; set; } = "install.example";
        public static string ApiProtocol { get; set; } = "https";
        /// <summary>
        /// Zero means no explicit port. The Downloader then builds its base address without a port,
        /// so the scheme's default port is used.
        /// </summary>
        public static int ApiPort { get; set; } = 0;
        /// <summary>
        /// Set by --install or by --uninstall/--deinstall. When several of these appear, the last
        /// one wins, because ReadArgs assigns in argument order.
        /// </summary>
        public static ProgramAction ProgramAction { get; set; } = ProgramAction.Install;
        public static bool SkipVCDependencyCheck { get; set; } = false;
        /// <summary>
        /// Only the value yes (any case) in --execute-post-install= keeps this true. Any other
        /// value, including an empty one, turns it off.
        /// </summary>
        public static bool ExecutePostInstall { get; set; } = true;
        public static string ExecutableArguments { get; set; } = "";

        public static string ProgramName { get; set; } = "crc2";
        /// <summary>
        /// Both defaults sit under a dot-folder in the user's profile directory, and each can be
        /// overridden by its own switch.
        /// </summary>
        public static string InstallLocation { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".crc2", "bin");
        public static string LogLocation { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".crc2", "logs", "install-log.txt");
        /// <summary>
        /// Null makes the Downloader ask the server for the current version before downloading.
        /// </summary>
        public static string RequestedVersion { get; set; } = null;

        /// <summary>
        /// Set by RunInstall from what the Downloader fetched. It stays null when the server had no
        /// usable install configuration, and ExecuteInstalledProgram then treats it as having no
        /// executable to run.
        /// </summary>
        public static InstallConfig InstallConfig { get; set; }
        /// <summary>
        /// Null when Logger.CreateOrNull returns null; Write checks for that before logging.
        /// </summary>
        public static Logger Logger { get; set; }
        
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ReadArgs(e.Args);
            // Created only after ReadArgs so that it uses the parsed log location. An
            // InstallerException thrown while parsing therefore happens before any logger exists.
            Logger = Logger.CreateOrNull(LogLocation);
        }

        /// <summary>
        /// Applies each argument in order, matching switch names without regard to case. Value
        /// switches use a name=value form, and the value is everything after the prefix. Invalid
        /// host, protocol, port or path values throw InstallerException at once, while unrecognized
        /// arguments are only printed to the console and skipped.
        /// </summary>
        private static void ReadArgs(string[] args)
        {
            foreach (var arg in args)
            {
                if (string.Compare(arg, "--install", StringComparison.OrdinalIgnoreCase) == 0)
                    ProgramAction = ProgramAction.Install;

                else if (string.Compare(arg, "--deinstall", StringComparison.OrdinalIgnoreCase) == 0 ||
                         string.Compare(arg, "--uninstall", StringComparison.OrdinalIgnoreCase) == 0)
                    ProgramAction = ProgramAction.Uninstall;

                else if (arg.StartsWith("--api-host=", StringComparison.OrdinalIgnoreCase))
                {
                    var host = arg.Substring("--api-host=".Length);

                    // CheckHostName accepts DNS names and IPv4/IPv6 literals. An empty value
                    // yields Unknown and is rejected.
                    if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
                        throw new InstallerException("Bad API host name: `{0}'", host);

                    ApiHost = host;
                }
                else if (arg.StartsWith("--api-protocol=", StringComparison.OrdinalIgnoreCase))
                {
                    var protocol = arg.Substring("--api-protocol=".Length);

                    if (string.Compare(protocol, "http", StringComparison.OrdinalIgnoreCase) != 0 &&
                        string.Compare(protocol, "https", StringComparison.OrdinalIgnoreCase) != 0)
                        throw new InstallerException("Bad API protocol: `{0}'", protocol);

                    // Stored with its original casing, e.g. HTTPS, and later placed directly in
                    // front of :// in the base address.
                    ApiProtocol = protocol;
                }
                else if (arg.StartsWith("--api-port=", StringComparison.OrdinalIgnoreCase))
                {
                    var port = arg.Substring("--api-port=".Length);
                    int value;

                    // Accepts 1 through 65535 only. For example, --api-port=0 and --api-port=70000
                    // both throw, since zero is kept to mean the default port.
                    if (!int.TryParse(port, out value) ||
                        value <= 0 ||
                        value > 65535)
                        throw new InstallerException("Bad port number: `{0}'", port);

                    ApiPort = value;
                }
                else if (arg.StartsWith("--install-location=", StringComparison.OrdinalIgnoreCase))
                {
                    var loc = arg.Substring("--install-location=".Length);

                    // Only checks that the string can form a FileInfo; the location does not have
                    // to exist yet.
                    if (!FilePathIsPotentiallyValid(loc))
                        throw new InstallerException("Bad install location: `{0}'", loc);

                    InstallLocation = loc;
                }
                else if (arg.StartsWith("--log-location=", StringComparison.OrdinalIgnoreCase))
                {
                    var loc = arg.Substring("--log-location=".Length);

                    if (!FilePathIsPotentiallyValid(loc))
                        throw new InstallerException("Bad log-file location: `{0}'", loc);

                    LogLocation = loc;
                }
                else if (arg.StartsWith("--version=", StringComparison.OrdinalIgnoreCase))
                    RequestedVersion = arg.Substring("--version=".Length);

                else if (string.Compare(arg, "--skip-vc-dependency-check", StringComparison.OrdinalIgnoreCase) == 0)
                    SkipVCDependencyCheck = true;

                else if (arg.StartsWith("--program-name=", StringComparison.OrdinalIgnoreCase))
                    ProgramName = arg.Substring("--program-name=".Length);

                else if (arg.StartsWith("--execute-post-install=", StringComparison.OrdinalIgnoreCase))
                    ExecutePostInstall = string.Compare(arg.Substring("--execute-post-install=".Length), "yes", StringComparison.OrdinalIgnoreCase) == 0;

                else if (arg.StartsWith("--exec-args=", StringComparison.OrdinalIgnoreCase))
                    ExecutableArguments = arg.Substring("--exec-args=".Length);

                else Console.WriteLine("unrecognized argument: `{0}'", arg);
            }
        }

        /// <summary>
        /// The steps must run in this order, because the download fills TemporaryDirectory and
        /// InstallConfig, which the Installer needs. An InstallerException from downloading or
        /// installing propagates to the caller, and then neither the post-install launch nor the
        /// closing of the main window happens.
        /// </summary>
        public static async Task RunInstall()
        {
            var downloader = new Downloader(ApiProtocol, ApiHost, ProgramName, ApiPort, RequestedVersion);

            await downloader.Run();

            InstallConfig = downloader.InstallConfig;

            var installer = new Installer(InstallLocation, downloader.TemporaryDirectory, downloader);

            // Overrides what the Installer holds only when a configuration was downloaded. A
            // missing or malformed configuration leaves the Installer's own value in place.
            if (InstallConfig != null)
                installer.InstallConfig = InstallConfig;

            await installer.Run();

            if (ExecutePostInstall)
                ExecuteInstalledProgram();

            WriteLine("Installation completed successfully.");
            // The main window is closed only after a successful install; RunUninstall does not
            // close it.
            Close();
        }

        public static void RunUninstall()
        {
            var uninstaller = new Uninstaller(InstallLocation);

            uninstaller.Run();

            WriteLine("De-installation completed successfully.");
        }

        /// <summary>
        /// Sends the same text to up to three sinks: always the console, and the main window and
        /// logger only when they exist.
        /// </summary>
        public static void Write(string str)
        {
            Console.Write(str);
            evlalin.uiInstaller.MainWindow.Instance?.Write(str);
            Logger?.Add(str);
        }

        public static void WriteLine(string str)
        {
            Write(str + Environment.NewLine);
        }

        /// <summary>
        /// Uses string.Format placeholders such as {0}. Text containing literal braces must go
        /// through the single-argument overload.
        /// </summary>
        public static void Write(string str, params object[] parameters)
        {
            Write(string.Format(str, parameters));
        }

        public static void WriteLine(string str, params object[] parameters)
        {
            WriteLine(string.Format(str, parameters));
        }

        private static void Close()
        {
            evlalin.uiInstaller.MainWindow.Instance?.CloseMainWindow();
        }

        /// <summary>
        /// Returns false only for the three exception types that FileInfo raises on a malformed,
        /// unsupported or too-long path; a null path is also false, as an ArgumentException. Any
        /// other exception propagates.
        /// </summary>
        public static bool FilePathIsPotentiallyValid(string filePath)
        {
            try
            {
                var file = new FileInfo(filePath);

                return true;
            }
            catch (Exception ex)
                when (ex is ArgumentException || ex is PathTooLongException || ex is NotSupportedException)
            {
                return false;
            }
        }

        public static void ExecuteInstalledProgram()
        {
            // Covers both a missing InstallConfig and one without an ExecutablePath.
            if (string.IsNullOrWhiteSpace(InstallConfig?.ExecutablePath))
            {
                WriteLine("WARNING: No executable path found. Not executing installed program.");
                return;
            }

            // ExecutablePath is taken relative to the install location; Path.Combine returns it
            // unchanged if it is already rooted.
            var exePath = Path.Combine(InstallLocation, InstallConfig.ExecutablePath);

            var file = new FileInfo(exePath);

            // Requires an existing file, not a directory, whose full name ends in .exe.
            if (!file.Exists || Directory.Exists(file.FullName) || !file.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                WriteLine("WARNING: Provided executable path does not represent an executable file. Not executing installed program.");
                return;
            }

            // Runs the file only if it was written within the last five minutes. For example, an
            // executable last written six minutes ago, which this run did not rewrite, is skipped.
            if (DateTime.UtcNow - file.LastWriteTimeUtc > TimeSpan.FromMinutes(5))
            {
                WriteLine("WARNING: Provided executable file was not recently written. Not executing installed program.");
                return;
            }

            ProcessTools.ExecuteProgram(exePath, ExecutableArguments, false);
        }
    }
}
