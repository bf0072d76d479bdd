/*
 * Lists the two modes the window can run: install and uninstall.
 */
namespace evlalin.uiInstaller
{
    public enum ProgramAction
    {
        Install = 0,
        Uninstall = 1,
    }
}
