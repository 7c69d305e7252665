/*
 * Receives file drops from a native drag-and-drop library and delivers them to Unity code during
 * Update. CWDragDropBridge registers one static callback with the backend chosen by its Backend
 * field (Auto maps to WindowsDLL), splits the newline-separated UTF-8 path list it receives and
 * raises OnFilesDropped. CWDragDropReceiver is a single-instance component that copies its Backend
 * into the bridge in Awake, installs the hook in Start and keeps retrying for a limited time in
 * Update. It queues each drop under a lock and hands the queued drops to FilesDropped from Update,
 * and it switches the target frame rate when window focus changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using AOT;
using UnityEngine;

/// <summary>
/// Platform-aware drag-and-drop event receiver for Mac and Windows.
/// </summary>
public static class CWDragDropBridge
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void NativePathsCallback(IntPtr utf8Paths);

  /// <summary>
  /// Holds the delegate passed to native code so it stays reachable and is not collected while the
  /// native side can still call it; Install registers it only once until Uninstall clears it.
  /// </summary>
  public static NativePathsCallback HeldCallback;
  public static CWDragDropBackend Backend;

  public static event Action<string[]> OnFilesDropped;

  private static CWDragDropBackend Resolve()
  {
    if (Backend != CWDragDropBackend.Auto)
      return Backend;
    return CWDragDropBackend.WindowsDLL;
  }

  private static void NativeSetCallback(NativePathsCallback cb)
  {
    switch (Resolve())
    {
      case CWDragDropBackend.MacBundle: CWDragDropNativeMac.SetCallback(cb); break;
      case CWDragDropBackend.WindowsDLL: CWDragDropNativeWindows.SetCallback(cb); break;
    }
  }

  /// <summary>
  /// Returns the backend's install result, which the receiver treats as success when it is 1;
  /// backends without a case return 0.
  /// </summary>
  public static int Install()
  {
    if (HeldCallback == null)
    {
      HeldCallback = HandleNativePaths;
      NativeSetCallback(HeldCallback);
    }
    switch (Resolve())
    {
      case CWDragDropBackend.MacBundle:
        return CWDragDropNativeMac.Install();
      case CWDragDropBackend.WindowsDLL:
        return CWDragDropNativeWindows.Install();
      default:
        return 0;
    }
  }

  public static void Uninstall()
  {
    switch (Resolve())
    {
      case CWDragDropBackend.MacBundle: CWDragDropNativeMac.Uninstall(); break;
      case CWDragDropBackend.WindowsDLL: CWDragDropNativeWindows.Uninstall(); break;
    }
    // The native callback is cleared before the held delegate is dropped, so native code is not
    // left pointing at a delegate that can be collected.
    NativeSetCallback(null);
    HeldCallback = null;
  }

  public static string GetVersion()
  {
    IntPtr p;
    switch (Resolve())
    {
      case CWDragDropBackend.MacBundle: p = CWDragDropNativeMac.Version(); break;
      case CWDragDropBackend.WindowsDLL: p = CWDragDropNativeWindows.Version(); break;
      default: p = IntPtr.Zero; break;
    }
    return p == IntPtr.Zero ? string.Empty : Marshal.PtrToStringAnsi(p);
  }

  /// <summary>
  /// MonoPInvokeCallback marks this static method as callable from native code under AOT
  /// compilation.
  /// </summary>
  [MonoPInvokeCallback(typeof(NativePathsCallback))]
  private static void HandleNativePaths(IntPtr utf8Paths)
  {
    if (utf8Paths == IntPtr.Zero)
      return;
    string joined = PtrToStringUTF8(utf8Paths);
    if (string.IsNullOrEmpty(joined))
      return;

    // Paths are split on '\n', a trailing '\r' is stripped from each and empty entries are
    // skipped: "a\r\n\nb" gives ["a", "b"].
    var parts = joined.Split('\n');
    var list = new List<string>(parts.Length);
    foreach (var part in parts)
    {
      if (string.IsNullOrEmpty(part))
        continue;
      string p = part;
      if (p.Length > 0 && p[p.Length - 1] == '\r')
        p = p.Substring(0, p.Length - 1);
      if (!string.IsNullOrEmpty(p))
        list.Add(p);
    }
    if (list.Count == 0)
      return;

    // The event is copied to a local before the null check, so an unsubscribe between the check
    // and the call cannot leave it null.
    Action<string[]> handler = OnFilesDropped;
    if (handler != null)
      handler(list.ToArray());
  }

  /// <summary>
  /// Scans for the terminating zero byte to find the length, then decodes that many bytes as UTF-8.
  /// </summary>
  private static string PtrToStringUTF8(IntPtr p)
  {
    if (p == IntPtr.Zero)
      return null;
    int len = 0;
    while (Marshal.ReadByte(p, len) != 0)
      len++;
    if (len == 0)
      return string.Empty;
    var bytes = new byte[len];
    Marshal.Copy(p, bytes, 0, len);
    return Encoding.UTF8.GetString(bytes);
  }
}

/// <summary>
/// Mac drag-and-drop registers nothing and Install returns 0, so the receiver never marks itself
/// installed on MacBundle.
/// </summary>
public static class CWDragDropNativeMac
{
  public static void SetCallback(CWDragDropBridge.NativePathsCallback cb) { }
  public static int Install() { return 0; }
  public static void Uninstall() { }
  public static IntPtr Version() { return IntPtr.Zero; }
}

public static class CWDragDropNativeWindows
{
  private const string LIB = "CWDragAndDrop";

  [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
  private static extern void CWDragAndDrop_SetCallback(CWDragDropBridge.NativePathsCallback cb);

  [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
  private static extern int CWDragAndDrop_Install();

  [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
  private static extern void CWDragAndDrop_Uninstall();

  [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
  private static extern IntPtr CWDragAndDrop_Version();

  public static void SetCallback(CWDragDropBridge.NativePathsCallback cb)
  {
    CWDragAndDrop_SetCallback(cb);
  }

  public static int Install() { return CWDragAndDrop_Install(); }
  public static void Uninstall() { CWDragAndDrop_Uninstall(); }
  public static IntPtr Version() { return CWDragAndDrop_Version(); }
}

public class CWDragDropReceiver : MonoBehaviour
{
  public static CWDragDropReceiver Instance;
  public CWDragDropBackend Backend;

  public void Awake()
  {
    // A second receiver destroys only its own component and leaves the existing Instance in place.
    if (Instance != null && Instance != this)
    {
      Destroy(this);
      return;
    }
    Instance = this;
    // Set here so the bridge already uses this backend when Start calls Install.
    CWDragDropBridge.Backend = Backend;
    if (KeepRunningInBackground)
      Application.runInBackground = true;
  }

  private void ApplyFrameRate(bool focused)
  {
    Application.targetFrameRate =
      focused ? ForegroundFrameRate : BackgroundFrameRate;
  }

  public bool AutoInstall = true;
  public float RetrySeconds = 5f;
  public float RetryInterval = 0.25f;
  public bool KeepRunningInBackground = true;
  public int ForegroundFrameRate = 60;
  public int BackgroundFrameRate = 10;
  public Action<string[]> FilesDropped;

  private readonly Queue<string[]> pending = new Queue<string[]>();
  private readonly object pendingLock = new object();
  private readonly List<string[]> drainBuffer = new List<string[]>();
  private bool focusStateKnown;
  private bool lastFocused;

  public void Start()
  {
    // The receiver subscribes before installing, so a drop reported right after install reaches
    // the queue.
    CWDragDropBridge.OnFilesDropped += HandleNativeDrop;
    if (AutoInstall)
      TryInstallNow();
  }

  public void OnDestroy()
  {
    CWDragDropBridge.OnFilesDropped -= HandleNativeDrop;
    if (installed)
      CWDragDropBridge.Uninstall();
    if (Instance == this)
      Instance = null;
  }

  private bool installed;
  private float retryTimer;

  public void Update()
  {
    if (KeepRunningInBackground)
    {
      bool focused = Application.isFocused;
      if (!focusStateKnown || focused != lastFocused)
      {
        focusStateKnown = true;
        lastFocused = focused;
        ApplyFrameRate(focused);
      }
    }

    if (!installed && AutoInstall)
    {
      // Retries every RetryInterval seconds of unscaled time while RetrySeconds stays above zero.
      // With the defaults of 5 and 0.25, that is 20 retries after the attempt in Start;
      // RetrySeconds is decremented and never restored.
      retryTimer += Time.unscaledDeltaTime;
      if (retryTimer >= RetryInterval)
      {
        retryTimer = 0f;
        if (RetrySeconds > 0f)
        {
          RetrySeconds -= RetryInterval;
          TryInstallNow();
        }
      }
    }

    // Queued drops are moved to drainBuffer inside the lock, and handlers run after the lock is
    // released, so a slow handler does not hold up HandleNativeDrop.
    drainBuffer.Clear();
    lock (pendingLock)
    {
      if (pending.Count > 0)
      {
        while (pending.Count > 0)
          drainBuffer.Add(pending.Dequeue());
      }
    }
    if (drainBuffer.Count > 0)
    {
      var handler = FilesDropped;
      if (handler != null)
      {
        for (int i = 0; i < drainBuffer.Count; i++)
          handler(drainBuffer[i]);
      }
      drainBuffer.Clear();
    }
  }

  /// <summary>
  /// installed stays true once it is set; a later failed Install does not clear it.
  /// </summary>
  public bool TryInstallNow()
  {
    if (CWDragDropBridge.Install() == 1)
    {
      installed = true;
      Debug.Log("[CWDragDropReceiver] Installed native hook. " + CWDragDropBridge.GetVersion());
    }
    return installed;
  }

  /// <summary>
  /// Runs as an OnFilesDropped subscriber; only non-empty arrays are queued for Update.
  /// </summary>
  private void HandleNativeDrop(string[] paths)
  {
    if (paths == null || paths.Length == 0)
      return;
    lock (pendingLock)
      pending.Enqueue(paths);
  }
}
