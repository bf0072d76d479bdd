/*
 * Checks how a URL scheme registration builds its command under an install prefix.
 */
using System.IO;
using Xunit;

namespace evlalin.uiInstaller.Tests
{
    public class UrlSchemeRegistrationTests
    {
        [Fact]
        public void CommandAndArgumentsNameTheExecutableUnderThePrefix()
        {
            var registration = new UrlSchemeRegistration("app", "app.exe");
            var executable = Path.Combine("install", "app.exe");

            // The executable path is quoted under the prefix, and the %1 placeholder stays quoted
            // too.
            Assert.Equal("\"" + executable + "\" \"%1\"", registration.CommandString("install"));
            Assert.Equal(new[] { "app", executable }, registration.AsCommandLineArguments("install"));
        }
    }
}
