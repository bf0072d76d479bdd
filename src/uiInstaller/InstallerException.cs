/*
 * An exception type for install failures whose message can be built from string.Format
 * placeholders, optionally wrapping an inner exception.
 */
using System;

namespace evlalin.uiInstaller
{
    public class InstallerException : Exception
    {
        /// <summary>
        /// The message is not run through string.Format, so any braces in it stay literal.
        /// </summary>
        public InstallerException(string message) : base(message) { }
        public InstallerException(string message, params object[] parameters) : base(string.Format(message, parameters)) { }
        public InstallerException(Exception inner, string message, params object[] parameters) : base(string.Format(message, parameters), inner) { }
    }
}
