/// <summary>
/// Selects the native clipboard plugin; Auto falls back to None without one.
/// </summary>
public enum CWClipboardBackend
{
    Auto,       // choose platform native plugin, else None
    MacBundle,  // .bundle native (macOS)
    WindowsDLL, // .dll native (Windows)
    None
}
