/// <summary>
/// Selects the UV atlas backend: Auto, macOS bundle, Windows DLL, or None.
/// </summary>
public enum CWUVAtlasBackend { Auto, MacBundle, WindowsDLL, None }
