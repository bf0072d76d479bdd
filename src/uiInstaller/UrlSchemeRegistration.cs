/*
 * Describes one URL scheme mapped to an executable path relative to an install root. It checks
 * whether HKEY_CLASSES_ROOT already holds a matching entry and hands the actual registry writing
 * to an external helper program. Register flattens all registrations into one argument list of
 * scheme and full-path pairs and runs the helper once, waiting for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace evlalin.uiInstaller
{
    public class UrlSchemeRegistration
    {
        public static void Register(
            string                   helperExecutable,
            string                   executablesRootDirectory,
            IEnumerable<UrlSchemeRegistration> registrations
        ) {
            // An empty sequence skips the helper entirely; the sequence is enumerated again for
            // the log and the argument list.
            if (registrations.Count() == 0)
                return;

            App.WriteLine("The following URL schemes will be registered:");
            foreach (UrlSchemeRegistration registration in registrations)
                App.WriteLine("  {0} -> {1}", registration.Scheme, registration.ExecutablePath);

            // Two registrations a to x.exe and b to y.exe under root R give the arguments a,
            // R\x.exe, b, R\y.exe, in that order.
            ProcessTools.ExecuteProgram(
                helperExecutable,
                
                registrations.Aggregate(
                    Enumerable.Empty<string>(),
                    (before, registration) => before.Concat(registration.AsCommandLineArguments(executablesRootDirectory))
                ),

                true
            );
        }

        public string Scheme { get; }
        public string ExecutablePath { get; }

        public UrlSchemeRegistration(string scheme, string executablePath)
        {
            Scheme         = scheme         ?? throw new ArgumentNullException("scheme");
            ExecutablePath = executablePath ?? throw new ArgumentNullException("executablePath");
        }

        public string Root      => string.Format(@"HKEY_CLASSES_ROOT\{0}",           Scheme);
        public string RootValue => string.Format(@"URL:{0} Protocol", Scheme);

        /// <summary>
        /// Builds the open-command value: the quoted full executable path followed by a quoted %1,
        /// which the shell replaces with the URL.
        /// </summary>
        public string CommandString(string executablePrefix) =>
            string.Format(@"""{0}"" ""%1""", System.IO.Path.Combine(executablePrefix, ExecutablePath));

        public string Key(string relative) => Root + "\\" + relative;

        /// <summary>
        /// True only if all four values match exactly: the root default value, an empty URL
        /// Protocol value, DefaultIcon equal to the full executable path, and the open command.
        /// Registry.GetValue returns null for a missing key, which fails every comparison.
        /// </summary>
        public bool IsRegistered(string executablePrefix) {
            return
                Microsoft.Win32.Registry.GetValue(Root, "", null) as string == RootValue &&
                Microsoft.Win32.Registry.GetValue(Root, "URL Protocol", null) as string == "" &&
                Microsoft.Win32.Registry.GetValue(Key("DefaultIcon"), "",  null) as string == System.IO.Path.Combine(executablePrefix, ExecutablePath) &&
                Microsoft.Win32.Registry.GetValue(Key("shell\\open\\command"), "", null) as string == CommandString(executablePrefix);
        }

        public string[] AsCommandLineArguments(string executablePrefix) {
            return new string[]{Scheme, System.IO.Path.Combine(executablePrefix, ExecutablePath)};
        }
    }
}
