/// <summary>
/// Paths below are resolved relative to the launcher's own folder.
/// </summary>
public static class AppConfig
{
    // Folder next to this launcher that holds the actual MechaPaint runtime.
    public static string AppFolder = "MechaPaint Data";

    // Executable inside AppFolder to start.
    public static string AppExe = "MechaPaint.exe";

    // Name shown on the error message box.
    public static string DisplayName = "MechaPaint";
}
