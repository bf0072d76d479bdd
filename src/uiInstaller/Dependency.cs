/*
 * Immutable description of one dependency from the install configuration: its kind, identifier,
 * version and display name, with all three strings required to be non-null.
 */
using System;

namespace evlalin.uiInstaller
{
    public class Dependency
    {
        public DependencyType DependencyType { get; }
        public string Identifier             { get; }
        public string Version                { get; }
        public string DisplayName            { get; }

        public Dependency(DependencyType dependencyType, string identifier, string version, string displayName)
        {
            DependencyType = dependencyType;
            Identifier     = identifier ?? throw new ArgumentNullException(nameof(identifier));
            Version        = version ?? throw new ArgumentNullException(nameof(version));
            DisplayName    = displayName ?? throw new ArgumentNullException(nameof(displayName));
        }
    }
}
