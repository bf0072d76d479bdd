/*
 * Tests InstallConfig.TryRead on XML text, its refusals, the AsXml round trip and FullLinkPath.
 * The Read helper asserts that parsing succeeds, so a refusal fails the test at that call. The
 * tests then compare what it returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace evlalin.uiInstaller.Tests
{
    public class InstallConfigTests
    {
        private static InstallConfig Read(string xml)
        {
            Assert.True(InstallConfig.TryRead(XDocument.Parse(xml), out var config));
            return config;
        }

        [Fact]
        public void TryReadTakesEveryElementAsOptionalAndFillsDependencyDefaults()
        {
            var empty = Read("<InstallConfig />");
            // Absent elements give null, not empty collections.
            Assert.Null(empty.LinkPath);
            Assert.Null(empty.ExecutablePath);
            Assert.Null(empty.UrlSchemeRegistrations);
            Assert.Null(empty.Dependencies);

            var config = Read(@"<InstallConfig>
                <Dependencies>
                    <Dependency Id='vc' Version='14' />
                    <Dependency Type='CopyToBin' Id='lib' Version='2' DisplayName='Library' />
                </Dependencies>
            </InstallConfig>");

            // A dependency without a Type attribute defaults to CopyToBin.
            Assert.Equal(new[] { DependencyType.CopyToBin, DependencyType.CopyToBin }, config.Dependencies.Select(dep => dep.DependencyType));
            // A missing DisplayName falls back to the Id, so "vc" appears here.
            Assert.Equal(new[] { "vc", "Library" }, config.Dependencies.Select(dep => dep.DisplayName));
        }

        /// <summary>
        /// The cases are a registration without a Scheme, one whose ExecutablePath is only
        /// whitespace, an unknown Type, and a dependency without a Version.
        /// </summary>
        [Theory]
        [InlineData("<UrlSchemeRegistrations><UrlSchemeRegistration ExecutablePath='app.exe' /></UrlSchemeRegistrations>")]
        [InlineData("<UrlSchemeRegistrations><UrlSchemeRegistration Scheme='app' ExecutablePath=' ' /></UrlSchemeRegistrations>")]
        [InlineData("<Dependencies><Dependency Type='Unknown' Id='vc' Version='14' /></Dependencies>")]
        [InlineData("<Dependencies><Dependency Id='vc' /></Dependencies>")]
        public void TryReadRefusesIncompleteRegistrationsAndDependencies(string content)
        {
            Assert.False(InstallConfig.TryRead(XDocument.Parse("<InstallConfig>" + content + "</InstallConfig>"), out var config));
            // On refusal the out value is null rather than a partly read configuration.
            Assert.Null(config);
        }

        [Theory]
        [InlineData("<LinkPath Value='{desktop}/app.lnk' /><LinkDescription Value='App' /><ExecutablePath Value='app.exe' />")]
        [InlineData("<LinkPath Value='{desktop}/app.lnk' /><ExecutablePath Value='app.exe' />")]
        [InlineData("<LinkDescription Value='App' />")]
        public void AsXmlIsReadBackAsTheSameConfiguration(string elements)
        {
            // Each case leaves out different elements, so absent values must survive the round
            // trip as well as present ones.
            var config = Read("<InstallConfig>" + elements +
                "<UrlSchemeRegistrations><UrlSchemeRegistration Scheme='app' ExecutablePath='app.exe' /></UrlSchemeRegistrations>" +
                "<Dependencies><Dependency Id='vc' Version='14' DisplayName='VC' /></Dependencies></InstallConfig>");

            var readBack = Read(config.AsXml().ToString());

            Assert.Equal(config.LinkPath, readBack.LinkPath);
            Assert.Equal(config.LinkDescription, readBack.LinkDescription);
            Assert.Equal(config.ExecutablePath, readBack.ExecutablePath);
            Assert.Equal("app app.exe", string.Join(" ", readBack.UrlSchemeRegistrations.Select(url => url.Scheme + " " + url.ExecutablePath)));
            // CopyToBin is written back although the input gave no Type, so AsXml writes the
            // default that TryRead filled in.
            Assert.Equal("CopyToBin vc 14 VC", string.Join(" ", readBack.Dependencies.Select(dep => $"{dep.DependencyType} {dep.Identifier} {dep.Version} {dep.DisplayName}")));
        }

        [Fact]
        public void FullLinkPathReplacesDesktop()
        {
            var config = Read("<InstallConfig><LinkPath Value='{desktop}/app.lnk' /></InstallConfig>");

            // Only {desktop} is replaced, and the forward slash stays as written rather than
            // becoming the platform separator.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "/app.lnk", config.FullLinkPath);
        }
    }
}
