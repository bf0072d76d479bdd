// Stand-in for the Windows Script Host Object Model (the COM library IWshRuntimeLibrary), which the
// dotnet CLI cannot reference (MSB4803). It holds only what Installer.CreateShortcut calls, and Save
// writes a small text file at the shortcut's path naming its target, working directory and description
// instead of a Windows .lnk file. Visual Studio's MSBuild uses the real COM reference instead.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        object CreateShortcut(string pathLink);
    }

    public class WshShellClass : WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new IWshShortcut(pathLink);
        }
    }

    public class IWshShortcut
    {
        private readonly string _PathLink;

        public string Description      { get; set; } = "";
        public string TargetPath       { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";

        public IWshShortcut(string pathLink)
        {
            _PathLink = pathLink;
        }

        public void Save()
        {
            File.WriteAllText(_PathLink,
                "TargetPath="       + TargetPath       + Environment.NewLine +
                "WorkingDirectory=" + WorkingDirectory + Environment.NewLine +
                "Description="      + Description      + Environment.NewLine);
        }
    }
}
