/*
 * Parsed form of the optional XML install configuration: a link path and description, an
 * executable path, URL scheme registrations and dependencies. TryRead fills it from a document
 * whose root holds child elements carrying Value attributes, and AsXml writes the same shape back.
 * Absent elements become null, while a present list with any invalid entry makes TryRead return
 * false. The array properties return copies, so changing a returned array does not affect the
 * stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace evlalin.uiInstaller
{
    public class InstallConfig
    {
        private UrlSchemeRegistration[] _UrlSchemeRegistrations;
        private Dependency[] _Dependencies;
        private string _FullLinkPath;

        /// <summary>
        /// Each simple value comes from the Value attribute of a child of the root, and a missing
        /// element or attribute gives null. As soon as a list entry is invalid, the method returns
        /// false with installConfig left null. document.Root must not be null.
        /// </summary>
        public static bool TryRead(XDocument document, out InstallConfig installConfig)
        {
            installConfig = null;

            var linkPath        = document.Root.Element("LinkPath")?.Attribute("Value");
            var linkDesc        = document.Root.Element("LinkDescription")?.Attribute("Value");
            var executablePath  = document.Root.Element("ExecutablePath")?.Attribute("Value");
            var urlList         = document.Root.Element("UrlSchemeRegistrations");
            var dependencies    = document.Root.Element("Dependencies");

            UrlSchemeRegistration[] urlSchemes;

            // A missing list element leaves the property null, whereas an empty list element gives
            // an empty array.
            if (urlList != null)
            {
                if (!TryReadUrlSchemeRegistrations(urlList, out urlSchemes))
                    return false;
            }
            else urlSchemes = null;

            Dependency[] deps;

            if (dependencies != null)
            {
                if (!TryReadDependencies(dependencies, out deps))
                    return false;
            }
            else deps = null;

            installConfig = new InstallConfig()
            {
                LinkPath            = linkPath?.Value,
                LinkDescription     = linkDesc?.Value,
                ExecutablePath      = executablePath?.Value,
                _UrlSchemeRegistrations  = urlSchemes,
                _Dependencies       = deps
            };

            return true;
        }

        private static bool TryReadUrlSchemeRegistrations(XElement listElement, out UrlSchemeRegistration[] registrations)
        {
            registrations = null;

            var list = new List<UrlSchemeRegistration>();

            // Only direct children named UrlSchemeRegistration count, and others are ignored. Both
            // attributes must be present and not blank.
            foreach (var urlRegElement in listElement.Elements("UrlSchemeRegistration"))
            {
                var schemeAttr  = urlRegElement.Attribute("Scheme");
                var exeAttr     = urlRegElement.Attribute("ExecutablePath");

                if (string.IsNullOrWhiteSpace(schemeAttr?.Value) || string.IsNullOrWhiteSpace(exeAttr?.Value))
                    return false;

                list.Add(new UrlSchemeRegistration(schemeAttr.Value, exeAttr.Value));
            }
            registrations = list.ToArray();
            return true;
        }

        private static bool TryReadDependencies(XElement listElement, out Dependency[] dependencies)
        {
            dependencies = null;

            var list = new List<Dependency>();

            foreach (var depElement in listElement.Elements("Dependency"))
            {
                var typeAttr    = depElement.Attribute("Type");
                var idAttr      = depElement.Attribute("Id");
                var versionAttr = depElement.Attribute("Version");

                // Id and Version are required. A blank or missing Type defaults to CopyToBin, and
                // DisplayName falls back to the Id.
                if (string.IsNullOrWhiteSpace(idAttr?.Value) || string.IsNullOrWhiteSpace(versionAttr?.Value))
                    return false;

                DependencyType type;

                if (string.IsNullOrWhiteSpace(typeAttr?.Value))
                    type = DependencyType.CopyToBin;

                else if (!Enum.TryParse(typeAttr.Value, out type))
                    return false;

                list.Add(new Dependency(type, idAttr.Value, versionAttr.Value, depElement.Attribute("DisplayName")?.Value ?? idAttr.Value));
            }

            dependencies = list.ToArray();
            return true;
        }

        public string LinkPath           { get; private set; }
        public string LinkDescription    { get; private set; }
        public string ExecutablePath     { get; private set; }
        public UrlSchemeRegistration[] UrlSchemeRegistrations { get { return _UrlSchemeRegistrations?.ToArray(); } }
        public Dependency[] Dependencies { get { return _Dependencies?.ToArray();                                } }
        /// <summary>
        /// Expands {desktop} in LinkPath to the current user's desktop folder on first access and
        /// caches the result. When LinkPath is null, the value stays null and is recomputed on each
        /// access.
        /// </summary>
        public string FullLinkPath
        {
            get
            {
                if (_FullLinkPath == null)
                    _FullLinkPath = ReplaceRelatives(LinkPath);

                return _FullLinkPath;
            }
        }

        /// <summary>
        /// Private so that instances only come from TryRead.
        /// </summary>
        private InstallConfig() {}

        private string ReplaceRelatives(string str)
        {
            return str?.Replace("{desktop}", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        }

        /// <summary>
        /// Always writes all five elements. A null value leaves its element without a Value
        /// attribute, which TryRead reads back as null. A null list is written as an empty list
        /// element, which reads back as an empty array rather than null.
        /// </summary>
        public XDocument AsXml()
        {
            var urls = new List<XElement>();

            foreach (var url in (_UrlSchemeRegistrations ?? new UrlSchemeRegistration[0]))
            {
                urls.Add(new XElement("UrlSchemeRegistration",
                    new XAttribute("Scheme",         url.Scheme),
                    new XAttribute("ExecutablePath", url.ExecutablePath)
                ));
            }

            var deps = new List<XElement>();

            foreach (var dep in (_Dependencies ?? new Dependency[0]))
            {
                deps.Add(new XElement("Dependency",
                    new XAttribute("Type",        dep.DependencyType),
                    new XAttribute("Id",          dep.Identifier),
                    new XAttribute("Version",     dep.Version),
                    new XAttribute("DisplayName", dep.DisplayName)
                ));
            }

            var doc = new XDocument();

            doc.Add(new XElement("InstallConfig",
                new XElement("LinkPath",              LinkPath == null ? null : new XAttribute("Value", LinkPath)),
                new XElement("LinkDescription",       LinkDescription == null ? null : new XAttribute("Value", LinkDescription)),
                new XElement("ExecutablePath",        ExecutablePath == null ? null : new XAttribute("Value", ExecutablePath)),
                new XElement("UrlSchemeRegistrations", urls),
                new XElement("Dependencies",           deps)
            ));

            return doc;
        }
    }
}
