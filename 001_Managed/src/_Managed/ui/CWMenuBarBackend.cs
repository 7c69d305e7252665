/// <summary>
/// Selects the menu bar backend: Auto, macOS bundle, or None.
/// </summary>
public enum CWMenuBarBackend
{
    Auto,
    MacBundle,
    None
}
