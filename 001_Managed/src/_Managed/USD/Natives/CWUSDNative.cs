/*
 * Declares the entry points of the native CWUSD2 library, which opens a USD file into an opaque
 * handle and answers index-based queries about its scene, meshes, submeshes and nodes. CWUSD_Load
 * produces the handle, every later query takes it, and CWUSD_Free releases it. Each copy call
 * takes a caller-owned array together with a count, so the counts reported by CWUSD_GetMeshInfo or
 * CWUSD_GetSubmeshIndexCount are read first to size that array. Strings come back as raw pointers
 * and are converted on the managed side.
 */
using System;
using System.Runtime.InteropServices;

public static class CWUSDNative
{
    /// <summary>
    /// Every import in this class binds to this one library name, and the runtime adds the
    /// platform's file prefix and extension when loading it.
    /// </summary>
    const string LIB = "CWUSD2";

    /// <summary>
    /// CharSet.Unicode marshals the path as a UTF-16 wide string, so the native side must accept
    /// wide characters.
    /// </summary>
    [DllImport(LIB, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_Load(string path, out IntPtr handle);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint CWUSD_ApiVersion();

    /// <summary>
    /// A raw IntPtr is returned instead of string, so the marshaller neither copies nor frees the
    /// native text and the caller reads it with a Marshal.PtrToString call.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CWUSD_Version();

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CWUSD_GetLastError();

    /// <summary>
    /// After this call the handle must not be passed to any other function here.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern void CWUSD_Free(IntPtr handle);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_GetSceneInfo(
        IntPtr handle,
        out ulong meshCount,
        out ulong nodeCount,
        out int upAxis,
        out double metersPerUnit);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_GetMeshInfo(
        IntPtr handle,
        ulong meshIndex,
        out ulong vertexCount,
        out ulong indexCount,
        out int hasNormals,
        out int hasUvs);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CWUSD_GetMeshName(IntPtr handle, ulong meshIndex);

    /// <summary>
    /// [Out] marks the array as filled by native code, and floatCount passes its length so the
    /// native side knows how much room it has.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_CopyPositions(IntPtr handle, ulong meshIndex, [Out] float[] destination, ulong floatCount);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_CopyNormals(IntPtr handle, ulong meshIndex, [Out] float[] destination, ulong floatCount);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_CopyUVs(IntPtr handle, ulong meshIndex, [Out] float[] destination, ulong floatCount);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_CopyIndices(IntPtr handle, ulong meshIndex, [Out] uint[] destination, ulong indexCount);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_GetSubmeshCount(IntPtr handle, ulong meshIndex, out ulong submeshCount);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_GetSubmeshIndexCount(IntPtr handle, ulong meshIndex, ulong submeshIndex, out ulong indexCount);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_CopySubmeshIndices(IntPtr handle, ulong meshIndex, ulong submeshIndex, [Out] uint[] destination, ulong indexCount);

    /// <summary>
    /// matrix16 receives one node transform as 16 doubles, with matrixCount giving the array
    /// length, and meshIndex reports which mesh the node refers to.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_GetNode(
        IntPtr handle,
        ulong nodeIndex,
        out int meshIndex,
        [Out] double[] matrix16,
        ulong matrixCount);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CWUSD_GetNodeName(IntPtr handle, ulong nodeIndex);
}
