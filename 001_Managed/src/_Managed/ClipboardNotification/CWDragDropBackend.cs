/// <summary>
/// Selects the native drag-and-drop plugin; Auto falls back to None without one.
/// </summary>
public enum CWDragDropBackend
{
    Auto,       // choose platform native plugin, else None
    MacBundle,  // .bundle native
    WindowsDLL, // .dll native
    None
}
