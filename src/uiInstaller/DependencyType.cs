namespace evlalin.uiInstaller
{
    /// <summary>
    /// Kinds of dependency handling; CopyToBin is the only value and is zero, so it is also the
    /// default.
    /// </summary>
    public enum DependencyType
    {
        CopyToBin = 0,
    }
}
