/// <summary>
/// Selects a native backend: Auto, macOS bundle, Windows DLL, or None.
/// </summary>
public enum CWFastOBJBackend { Auto, MacBundle, WindowsDLL, None }
