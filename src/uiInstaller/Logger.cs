/*
 * Writes log text to a file, emptying any existing file when opened and flushing after every
 * write. Failures while writing or disposing are swallowed, and CreateOrNull returns null when the
 * file or its folder cannot be opened.
 */
using System;
using System.IO;

namespace evlalin.uiInstaller
{
    public class Logger : IDisposable
    {
        public static Logger CreateOrNull(string filePath)
        {
            try { return new Logger(filePath); }
            catch { return null; }
        }

        public StreamWriter StreamWriter;

        public Logger(string filePath)
        {
            DirectoryTools.CreateDirectoryAndHideDotDirectories(Directory.GetParent(filePath));
            // Truncate keeps an existing file but empties it, and Create makes a new one, so each
            // run starts with an empty log.
            StreamWriter = new StreamWriter(File.Open(filePath, File.Exists(filePath) ? FileMode.Truncate : FileMode.Create));
        }

        public void Add(string text)
        {
            try
            {
                // The null-conditional calls make Add do nothing once Dispose has cleared the
                // writer.
                StreamWriter?.Write(text);
                StreamWriter?.Flush();
            }
            catch
            {
                // don't care
            }
        }

        public void AddException(Exception exception)
        {
            try
            {
                Add(String.Format("{0}, message: {1}{2}{3}", exception.GetType()?.FullName, exception.Message, Environment.NewLine, exception.StackTrace));
            }
            catch
            {
                // don't care
            }
        }

        public void Dispose()
        {
            try
            {
                StreamWriter?.Dispose();
                StreamWriter = null;
            }
            catch
            {
                // don't care
            }
        }
    }
}
