/*
 * Reads images and file lists from the system clipboard and writes images to it, sending each call
 * to the backend chosen by the static Backend field, where Auto resolves to WindowsDLL. Image
 * reads try the registered "PNG" clipboard format first. If that fails, they fall back to a native
 * BGRA buffer from the CWClipboard library, which is copied into managed memory and then released
 * through the same backend's FreeImage. Writes go the other way: a texture or PNG is turned into
 * BGRA bytes with rows reversed and passed to the native SetImageBGRA. File paths come from the
 * Windows file-drop clipboard format, read through user32 and shell32, while the Mac classes here
 * return no data and report failure.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// Platform-aware clipboard bridge for image PASTE and file COPY.
/// </summary>
public static class CWClipboardBridge
{
  /// <summary>
  /// Selects the backend for every call; when it is Auto, Resolve maps it to WindowsDLL, and None
  /// makes the image and file calls return false.
  /// </summary>
  public static CWClipboardBackend Backend;

  private static CWClipboardBackend Resolve()
  {
    if (Backend != CWClipboardBackend.Auto)
      return Backend;
    return CWClipboardBackend.WindowsDLL;
  }

  // ---- Read image ----
  public static bool HasImage()
  {
    switch (Resolve())
    {
      case CWClipboardBackend.MacBundle:
        return CWClipboardNativeMac.HasImage() == 1;
      case CWClipboardBackend.WindowsDLL:
        // Either a registered PNG format or an image the native library recognizes counts as an
        // image, matching the PNG-then-BGRA order used by TryGetImageTexture.
        return CWClipboardPngWindows.HasPng() || CWClipboardNativeWindows.HasImage() == 1;
      default:
        return false;
    }
  }

  /// <summary>
  /// Only the Windows backend reads the PNG format; any other backend gets null, so callers fall
  /// through to the BGRA path.
  /// </summary>
  public static byte[] TryGetNativePngBytes()
  {
    if (Resolve() != CWClipboardBackend.WindowsDLL)
      return null;
    return CWClipboardPngWindows.GetPngBytes();
  }

  public static bool TryGetImageTexture(out Texture2D tex)
  {
    tex = null;
    var png = TryGetNativePngBytes();
    if (png != null && png.Length > 0)
    {
      // LoadImage replaces the 2x2 size with the size of the decoded PNG.
      var pngTex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
      if (pngTex.LoadImage(png))
      {
        tex = pngTex;
        return true;
      }
      // Undecodable PNG data: the temporary texture is released and the BGRA fallback below is
      // tried instead.
      UnityEngine.Object.Destroy(pngTex);
    }

    if (!TryGetImageBGRA(out byte[] bgra, out int w, out int h))
      return false;
    var px = new Color32[w * h];
    for (int y = 0; y < h; y++)
    {
      // Rows are read in reverse order, which flips the image vertically: with h = 3, destination
      // row 0 reads source row 2, starting at byte 2 * w * 4. Each 4-byte group is stored B, G, R,
      // A and rebuilt as Color32(r, g, b, a).
      int srcRow = (h - 1 - y) * w * 4;
      int dstRow = y * w;
      for (int x = 0; x < w; x++)
      {
        byte b = bgra[srcRow + x * 4 + 0];
        byte g = bgra[srcRow + x * 4 + 1];
        byte r = bgra[srcRow + x * 4 + 2];
        byte a = bgra[srcRow + x * 4 + 3];
        px[dstRow + x] = new Color32(r, g, b, a);
      }
    }
    tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
    tex.SetPixels32(px);
    tex.Apply(false);
    return true;
  }

  /// <summary>
  /// Returns the clipboard's PNG bytes unchanged when they are available; otherwise it builds a
  /// texture from the BGRA fallback and encodes it, destroying the temporary texture even if
  /// encoding throws.
  /// </summary>
  public static bool TryGetImagePng(out byte[] png)
  {
    png = TryGetNativePngBytes();
    if (png != null && png.Length > 0)
      return true;

    png = null;
    if (!TryGetImageTexture(out Texture2D tex) || tex == null)
      return false;
    try
    {
      png = tex.EncodeToPNG();
    }
    finally
    {
      UnityEngine.Object.Destroy(tex);
    }
    return png != null && png.Length > 0;
  }

  /// <summary>
  /// Copies the native image into a managed array of width * height * 4 bytes in native row order
  /// and frees the native pointer, through the backend that returned it, on both the failure and
  /// success paths.
  /// </summary>
  public static bool TryGetImageBGRA(out byte[] bgra, out int width, out int height)
  {
    bgra = null;
    width = 0;
    height = 0;
    var backend = Resolve();
    if (backend == CWClipboardBackend.None)
      return false;

    IntPtr data = IntPtr.Zero;
    int w = 0, h = 0;
    int ok;
    switch (backend)
    {
      case CWClipboardBackend.MacBundle:
        ok = CWClipboardNativeMac.GetImageBGRA(out data, out w, out h);
        break;
      case CWClipboardBackend.WindowsDLL:
        ok = CWClipboardNativeWindows.GetImageBGRA(out data, out w, out h);
        break;
      default:
        return false;
    }

    // A pointer returned with a failed status or a non-positive size is still passed to
    // FreeNative, which ignores a zero pointer.
    if (ok != 1 || data == IntPtr.Zero || w <= 0 || h <= 0)
    {
      FreeNative(backend, data);
      return false;
    }
    try
    {
      // For example, w = 100 and h = 50 give 20,000 bytes to copy.
      long bytes = (long)w * h * 4;
      bgra = new byte[bytes];
      Marshal.Copy(data, bgra, 0, (int)bytes);
      width = w; height = h;
    }
    finally
    {
      FreeNative(backend, data);
    }
    return bgra != null && bgra.Length > 0;
  }

  // ---- File copy ----
  public static bool HasFiles()
  {
    switch (Resolve())
    {
      case CWClipboardBackend.MacBundle:
        return CWClipboardFilesMac.HasFiles();
      case CWClipboardBackend.WindowsDLL:
        return CWClipboardFilesWindows.HasFiles();
      default:
        return false;
    }
  }

  /// <summary>
  /// An empty array from a backend is normalized to null, so a true result means at least one path.
  /// </summary>
  public static bool TryGetFilePaths(out string[] paths)
  {
    paths = null;
    switch (Resolve())
    {
      case CWClipboardBackend.MacBundle:
        paths = CWClipboardFilesMac.GetFilePaths();
        break;
      case CWClipboardBackend.WindowsDLL:
        paths = CWClipboardFilesWindows.GetFilePaths();
        break;
      default:
        return false;
    }
    if (paths != null && paths.Length == 0)
      paths = null;
    return paths != null;
  }

  // ---- Write image ----
  public static bool TrySetImage(Texture2D tex)
  {
    if (tex == null)
      return false;
    // GetPixels32 throws for textures whose pixels are not readable from script; that case is
    // logged as a warning and returns false instead of propagating.
    Color32[] px;
    try
    {
      px = tex.GetPixels32();
    }
    catch (Exception ex)
    {
      Debug.LogWarning("[CWClipboardBridge] Texture is not readable: " + ex.Message);
      return false;
    }
    return TrySetImageFromPixels(px, tex.width, tex.height);
  }

  /// <summary>
  /// Decodes the PNG into a temporary texture and writes it through TrySetImage; the finally block
  /// destroys the texture whether decoding or writing fails.
  /// </summary>
  public static bool TrySetImagePng(byte[] png)
  {
    if (png == null || png.Length == 0)
      return false;
    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
    try
    {
      if (!tex.LoadImage(png))
        return false;
      return TrySetImage(tex);
    }
    finally
    {
      UnityEngine.Object.Destroy(tex);
    }
  }

  /// <summary>
  /// Checks that px holds at least width * height pixels, then packs them into BGRA bytes with the
  /// rows reversed. This is the inverse of the flip in TryGetImageTexture, so an image that is read
  /// and written back keeps its orientation.
  /// </summary>
  public static bool TrySetImageFromPixels(Color32[] px, int width, int height)
  {
    if (px == null || width <= 0 || height <= 0 || px.Length < width * height)
      return false;
    var backend = Resolve();
    if (backend == CWClipboardBackend.None)
      return false;

    var data = new byte[width * height * 4];
    for (int y = 0; y < height; y++)
    {
      // With height = 2, destination row 0 comes from pixel row 1 (starting at index width) and
      // destination row 1 comes from pixel row 0.
      int srcRow = (height - 1 - y) * width;
      int dstRow = y * width * 4;
      for (int x = 0; x < width; x++)
      {
        var p = px[srcRow + x];
        // dstRow advances by 4 per pixel, so each row is written as consecutive B, G, R, A byte
        // groups.
        data[dstRow + 0] = p.b;
        data[dstRow + 1] = p.g;
        data[dstRow + 2] = p.r;
        data[dstRow + 3] = p.a;
        dstRow += 4;
      }
    }

    switch (backend)
    {
      case CWClipboardBackend.MacBundle:
        return CWClipboardNativeMac.SetImageBGRA(data, width, height) == 1;
      case CWClipboardBackend.WindowsDLL:
        return CWClipboardNativeWindows.SetImageBGRA(data, width, height) == 1;
      default:
        return false;
    }
  }

  /// <summary>
  /// Releases memory returned by GetImageBGRA through the backend that produced it; a zero pointer
  /// or a backend without a case does nothing.
  /// </summary>
  private static void FreeNative(CWClipboardBackend backend, IntPtr data)
  {
    if (data == IntPtr.Zero)
      return;
    switch (backend)
    {
      case CWClipboardBackend.MacBundle:
        CWClipboardNativeMac.FreeImage(data);
        break;
      case CWClipboardBackend.WindowsDLL:
        CWClipboardNativeWindows.FreeImage(data);
        break;
    }
  }

  public static string GetVersion()
  {
    IntPtr p;
    switch (Resolve())
    {
      case CWClipboardBackend.MacBundle:
        p = CWClipboardNativeMac.Version();
        break;
      case CWClipboardBackend.WindowsDLL:
        p = CWClipboardNativeWindows.Version();
        break;
      default:
        p = IntPtr.Zero;
        break;
    }
    // The version text is read as an ANSI C string from native memory; a backend without a case,
    // or a zero pointer, gives an empty string.
    return p == IntPtr.Zero ? string.Empty : Marshal.PtrToStringAnsi(p);
  }
}

/// <summary>
/// Mac file access reports no files and returns null, so TryGetFilePaths returns false on
/// MacBundle.
/// </summary>
public static class CWClipboardFilesMac
{
  public static bool HasFiles() { return false; }
  public static string[] GetFilePaths() { return null; }
}

/// <summary>
/// Windows file copy via CF_HDROP.
/// </summary>
public static class CWClipboardFilesWindows
{
  /// <summary>
  /// Standard Windows clipboard format ID for a dropped-file list (HDROP).
  /// </summary>
  private const uint CF_HDROP = 0x000F;

  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool IsClipboardFormatAvailable(uint format);

  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool OpenClipboard(IntPtr hWndNewOwner);

  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool CloseClipboard();

  [DllImport("user32.dll", SetLastError = true)]
  private static extern IntPtr GetClipboardData(uint uFormat);

  [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern uint DragQueryFileW(
    IntPtr hDrop,
    uint iFile,
    [Out] System.Text.StringBuilder lpszFile,
    uint cch);

  public static bool HasFiles()
  {
    try
    {
      return IsClipboardFormatAvailable(CF_HDROP);
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// Opens the clipboard with no owner window and reads the HDROP list; the finally block closes
  /// the clipboard on every path after a successful open, including early returns and exceptions.
  /// </summary>
  public static string[] GetFilePaths()
  {
    if (!HasFiles())
      return null;
    if (!OpenClipboard(IntPtr.Zero))
      return null;
    try
    {
      IntPtr hDrop = GetClipboardData(CF_HDROP);
      if (hDrop == IntPtr.Zero)
        return null;

      // Passing 0xFFFFFFFF as the index makes DragQueryFileW return the number of files; a count
      // of zero or above 4096 is rejected.
      uint count = DragQueryFileW(hDrop, 0xFFFFFFFF, null, 0);
      if (count == 0 || count > 4096)
        return null;

      var list = new System.Collections.Generic.List<string>((int)count);
      for (uint i = 0; i < count; i++)
      {
        // With a null buffer, the call returns the path length in characters without the
        // terminator, so one extra slot is added: a 10-character path gives needed = 10 and cch =
        // 11.
        uint needed = DragQueryFileW(hDrop, i, null, 0);
        if (needed == 0)
          continue;
        var buf = new System.Text.StringBuilder((int)(needed + 1));
        if (DragQueryFileW(hDrop, i, buf, needed + 1) == 0)
          continue;
        string p = buf.ToString();
        if (string.IsNullOrEmpty(p))
          continue;
        try
        {
          // Directories are skipped, so only file paths are returned; if the existence check
          // throws, the path is kept.
          if (Directory.Exists(p))
            continue;
        }
        catch (Exception) { }
        list.Add(p);
      }
      // A list that is all directories or unreadable entries gives null instead of an empty array.
      return list.Count > 0 ? list.ToArray() : null;
    }
    catch (Exception)
    {
      return null;
    }
    finally
    {
      CloseClipboard();
    }
  }
}

/// <summary>
/// Mac image calls report no image, return a zero pointer and zero size, and make SetImageBGRA
/// return 0, so every image read and write fails on MacBundle.
/// </summary>
public static class CWClipboardNativeMac
{
  public static int HasImage() { return 0; }
  public static int GetImageBGRA(out IntPtr data, out int width, out int height)
  {
    data = IntPtr.Zero; width = 0; height = 0;
    return 0;
  }
  public static void FreeImage(IntPtr data) { }
  public static int SetImageBGRA(byte[] data, int width, int height) { return 0; }
  public static IntPtr Version() { return IntPtr.Zero; }
}

/// <summary>Windows clipboard bridge over CWClipboard.dll.</summary>
public static class CWClipboardNativeWindows
{
  /// <summary>
  /// Library name resolved by the platform loader; every entry point uses Cdecl, and the bridge
  /// treats a return of 1 as success.
  /// </summary>
  private const string LIB = "CWClipboard";

  [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
  private static extern int CWClipboard_HasImage();

  [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
  private static extern int CWClipboard_GetImageBGRA(
    out IntPtr data, out int width, out int height);

  [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
  private static extern void CWClipboard_FreeImage(IntPtr data);

  [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
  private static extern int CWClipboard_SetImageBGRA(byte[] data, int width, int height);

  [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
  private static extern IntPtr CWClipboard_Version();

  public static int HasImage() { return CWClipboard_HasImage(); }
  public static int GetImageBGRA(out IntPtr data, out int width, out int height)
  {
    return CWClipboard_GetImageBGRA(out data, out width, out height);
  }
  public static void FreeImage(IntPtr data) { CWClipboard_FreeImage(data); }
  public static int SetImageBGRA(byte[] data, int width, int height)
  {
    return CWClipboard_SetImageBGRA(data, width, height);
  }
  public static IntPtr Version() { return CWClipboard_Version(); }
}

/// <summary>
/// Reads the clipboard's registered "PNG" format directly as raw file bytes.
/// </summary>
public static class CWClipboardPngWindows
{
  [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern uint RegisterClipboardFormatW(string lpszFormat);

  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool IsClipboardFormatAvailable(uint format);

  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool OpenClipboard(IntPtr hWndNewOwner);

  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool CloseClipboard();

  [DllImport("user32.dll", SetLastError = true)]
  private static extern IntPtr GetClipboardData(uint uFormat);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern IntPtr GlobalLock(IntPtr hMem);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GlobalUnlock(IntPtr hMem);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern UIntPtr GlobalSize(IntPtr hMem);

  /// <summary>
  /// Upper limit of 256 MiB on the clipboard memory block accepted as a PNG.
  /// </summary>
  private const int MaxPngBytes = 256 * 1024 * 1024;
  private static uint pngFormat;
  private static bool pngFormatResolved;

  /// <summary>
  /// The format ID is registered once and cached; a failed registration is cached as 0 and not
  /// retried, and HasPng then reports no PNG.
  /// </summary>
  private static uint PngFormat()
  {
    if (!pngFormatResolved)
    {
      pngFormatResolved = true;
      try
      {
        pngFormat = RegisterClipboardFormatW("PNG");
      }
      catch (Exception)
      {
        pngFormat = 0;
      }
    }
    return pngFormat;
  }

  public static bool HasPng()
  {
    try
    {
      uint f = PngFormat();
      if (f == 0)
        return false;
      return IsClipboardFormatAvailable(f);
    }
    catch (Exception)
    {
      return false;
    }
  }

  public static byte[] GetPngBytes()
  {
    if (!HasPng())
      return null;
    if (!OpenClipboard(IntPtr.Zero))
      return null;
    IntPtr hMem = IntPtr.Zero;
    IntPtr p = IntPtr.Zero;
    try
    {
      hMem = GetClipboardData(PngFormat());
      if (hMem == IntPtr.Zero)
        return null;
      // GlobalSize reports the size of the clipboard memory block; zero or anything over
      // MaxPngBytes is rejected before copying.
      ulong size64 = GlobalSize(hMem).ToUInt64();
      if (size64 == 0 || size64 > MaxPngBytes)
        return null;
      p = GlobalLock(hMem);
      if (p == IntPtr.Zero)
        return null;
      var png = new byte[size64];
      Marshal.Copy(p, png, 0, (int)size64);
      // Rejects data shorter than 8 bytes or data that does not begin with the first four PNG
      // signature bytes.
      if (png.Length < 8 || png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47)
        return null;
      return png;
    }
    catch (Exception)
    {
      return null;
    }
    finally
    {
      // Unlocks only when GlobalLock succeeded, then closes the clipboard, which was opened
      // successfully on every path that reaches this block.
      if (p != IntPtr.Zero && hMem != IntPtr.Zero)
        GlobalUnlock(hMem);
      CloseClipboard();
    }
  }
}
