/*
 * Checks that a Logger creates missing folders and overwrites an existing log instead of appending
 * to it.
 */
using System.IO;
using Xunit;

namespace evlalin.uiInstaller.Tests
{
    public class LoggerTests : TemporaryDirectory
    {
        [Fact]
        public void LoggerWritesAndTruncatesAnOldLog()
        {
            var path = Path.Combine(Root, "logs", "install-log.txt");

            using (var logger = new Logger(path))
                logger.Add("an older and longer log");

            using (var logger = new Logger(path))
            {
                logger.Add("new ");
                logger.Add("log");
            }

            // The two Add calls join with no separator, and nothing of the longer old text
            // remains.
            Assert.Equal("new log", File.ReadAllText(path));
        }
    }
}
