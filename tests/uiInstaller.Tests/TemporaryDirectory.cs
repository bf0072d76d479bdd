/*
 * Gives each test instance a random temp path as Root and deletes that path on dispose.
 */
using System;
using System.IO;

namespace evlalin.uiInstaller.Tests
{
    public abstract class TemporaryDirectory : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            // A test may never have created Root.
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }
    }
}
