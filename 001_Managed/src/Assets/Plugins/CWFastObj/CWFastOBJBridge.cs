/*
 * Loads an OBJ mesh through a native library and returns it as Unity vectors plus an index array,
 * along with counts and timings reported by the native side. TryLoad picks the backend from the
 * Backend field (Auto maps to WindowsDLL) and calls its Load. On a result of 1, it copies the flat
 * native float and int buffers into MeshData and frees the native buffers in a finally block.
 * Errors come back as an exception message, the backend's GetLastError text or a fixed fallback
 * message, and the Mac backend always fails with that fallback.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// Platform-aware CWFastOBJ bridge. Dispatch selects the native backend only.
/// </summary>
public static class CWFastOBJBridge
{
  /// <summary>
  /// Managed copy of a loaded mesh; uvs and normals stay null unless both the native flag and its
  /// buffer pointer are set.
  /// </summary>
  public struct MeshData
  {
    public Vector3[] positions;
    public Vector2[] uvs;
    public Vector3[] normals;
    public int[] indices;
    public bool hasUvs;
    public bool hasNormals;
    public int sourceFaces;
    public int generatedTriangles;
    public long byteCount;
    public double readMilliseconds;
    public double parseMilliseconds;
  }

  public static CWFastOBJBackend Backend;

  private static CWFastOBJBackend Resolve()
  {
    if (Backend != CWFastOBJBackend.Auto)
      return Backend;
    return CWFastOBJBackend.WindowsDLL;
  }

  /// <summary>
  /// Loads an OBJ through the native backend and exposes plain CLR arrays.
  /// </summary>
  public static bool TryLoad(string path, out MeshData meshData, out string error)
  {
    meshData = new MeshData();
    error = null;
    var backend = Resolve();
    if (backend == CWFastOBJBackend.None)
    {
      error = "No CWFastOBJ backend for this platform.";
      return false;
    }

    int ok;
    // Both backends share the native struct layout declared in the Windows class.
    CWFastOBJNativeWindows.NativeMeshData nativeData;
    try
    {
      switch (backend)
      {
        case CWFastOBJBackend.MacBundle:
          ok = CWFastOBJNativeMac.Load(path, out nativeData);
          break;
        case CWFastOBJBackend.WindowsDLL:
          ok = CWFastOBJNativeWindows.Load(path, out nativeData);
          break;
        default:
          error = "No CWFastOBJ backend selected.";
          return false;
      }
    }
    catch (Exception ex)
    {
      // Exceptions from the native call, such as a missing library, are returned as the error
      // string.
      error = ex.Message;
      return false;
    }

    if (ok != 1)
    {
      error = GetLastError(backend);
      return false;
    }

    try
    {
      // The finally block releases the native buffers even if copying throws; the result is true
      // when positions and indices arrays were produced.
      meshData = CopyNative(nativeData);
      return meshData.positions != null && meshData.indices != null;
    }
    finally
    {
      FreeNative(backend, ref nativeData);
    }
  }

  public static string GetVersion()
  {
    IntPtr p;
    switch (Resolve())
    {
      case CWFastOBJBackend.MacBundle: p = CWFastOBJNativeMac.Version(); break;
      case CWFastOBJBackend.WindowsDLL: p = CWFastOBJNativeWindows.Version(); break;
      default: p = IntPtr.Zero; break;
    }
    return p == IntPtr.Zero ? string.Empty : Marshal.PtrToStringAnsi(p);
  }

  /// <summary>
  /// Each flat buffer holds vertexCount tuples: with vertexCount = 2, six position floats become
  /// two Vector3s and four UV floats become two Vector2s.
  /// </summary>
  private static MeshData CopyNative(CWFastOBJNativeWindows.NativeMeshData nativeData)
  {
    var meshData = new MeshData();
    meshData.hasUvs = nativeData.hasUvs == 1;
    meshData.hasNormals = nativeData.hasNormals == 1;
    meshData.sourceFaces = nativeData.sourceFaces;
    meshData.generatedTriangles = nativeData.generatedTriangles;
    meshData.byteCount = nativeData.byteCount;
    meshData.readMilliseconds = nativeData.readMilliseconds;
    meshData.parseMilliseconds = nativeData.parseMilliseconds;

    float[] positions = new float[nativeData.vertexCount * 3];
    Marshal.Copy(nativeData.positions, positions, 0, positions.Length);
    meshData.positions = new Vector3[nativeData.vertexCount];
    int dstP = 0;
    int srcP = 0;
    while (dstP < meshData.positions.Length)
    {
      meshData.positions[dstP] = new Vector3(
        positions[srcP],
        positions[srcP + 1],
        positions[srcP + 2]);
      dstP++;
      srcP += 3;
    }

    // UVs are copied only when hasUvs is set and the pointer is non-zero; normals follow the same
    // rule below.
    if (meshData.hasUvs && nativeData.uvs != IntPtr.Zero)
    {
      float[] uvs = new float[nativeData.vertexCount * 2];
      Marshal.Copy(nativeData.uvs, uvs, 0, uvs.Length);
      meshData.uvs = new Vector2[nativeData.vertexCount];
      int dstUv = 0;
      int srcUv = 0;
      while (dstUv < meshData.uvs.Length)
      {
        meshData.uvs[dstUv] = new Vector2(uvs[srcUv], uvs[srcUv + 1]);
        dstUv++;
        srcUv += 2;
      }
    }

    if (meshData.hasNormals && nativeData.normals != IntPtr.Zero)
    {
      float[] normals = new float[nativeData.vertexCount * 3];
      Marshal.Copy(nativeData.normals, normals, 0, normals.Length);
      meshData.normals = new Vector3[nativeData.vertexCount];
      int dstN = 0;
      int srcN = 0;
      while (dstN < meshData.normals.Length)
      {
        meshData.normals[dstN] = new Vector3(
          normals[srcN],
          normals[srcN + 1],
          normals[srcN + 2]);
        dstN++;
        srcN += 3;
      }
    }

    // The indexCount ints are copied as they are, with no reordering on the managed side.
    meshData.indices = new int[nativeData.indexCount];
    Marshal.Copy(nativeData.indices, meshData.indices, 0, meshData.indices.Length);
    return meshData;
  }

  private static void FreeNative(
    CWFastOBJBackend backend,
    ref CWFastOBJNativeWindows.NativeMeshData nativeData)
  {
    switch (backend)
    {
      case CWFastOBJBackend.MacBundle: CWFastOBJNativeMac.Free(ref nativeData); break;
      case CWFastOBJBackend.WindowsDLL: CWFastOBJNativeWindows.Free(ref nativeData); break;
    }
  }

  /// <summary>
  /// Reads the backend's last error as an ANSI string and falls back to a fixed message when it is
  /// null or empty.
  /// </summary>
  private static string GetLastError(CWFastOBJBackend backend)
  {
    IntPtr p;
    switch (backend)
    {
      case CWFastOBJBackend.MacBundle: p = CWFastOBJNativeMac.GetLastError(); break;
      case CWFastOBJBackend.WindowsDLL: p = CWFastOBJNativeWindows.GetLastError(); break;
      default: p = IntPtr.Zero; break;
    }
    string value = p == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(p);
    return string.IsNullOrEmpty(value) ? "CWFastOBJ native load failed." : value;
  }
}

public static class CWFastOBJNativeMac
{
  /// <summary>
  /// Ignores path and returns 0 with an empty struct, so TryLoad reports the fallback error
  /// message.
  /// </summary>
  public static int Load(string path, out CWFastOBJNativeWindows.NativeMeshData data)
  {
    data = new CWFastOBJNativeWindows.NativeMeshData();
    return 0;
  }

  public static void Free(ref CWFastOBJNativeWindows.NativeMeshData data) { }
  public static IntPtr GetLastError() { return IntPtr.Zero; }
  public static IntPtr Version() { return IntPtr.Zero; }
}
