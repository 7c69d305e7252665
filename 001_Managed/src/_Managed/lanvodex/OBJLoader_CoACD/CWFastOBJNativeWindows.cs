/*
 * Binds four cdecl exports of the native CWFastOBJ library through P/Invoke, behind thin public
 * wrappers. Load fills a NativeMeshData whose IntPtr fields point at native memory, and Free takes
 * that same struct back by reference. GetLastError and Version return raw native pointers, which
 * callers convert themselves.
 */
using System;
using System.Runtime.InteropServices;

public static class CWFastOBJNativeWindows
{
    const string LIB = "CWFastOBJ";

    /// <summary>
    /// Sequential layout marshals the fields in declaration order, so their order and types must
    /// match the native struct; changing either shifts every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeMeshData
    {
        public int vertexCount, indexCount, hasUvs, hasNormals, sourceFaces, generatedTriangles;
        public long byteCount;
        public double readMilliseconds, parseMilliseconds;
        public IntPtr positions, uvs, normals, indices;
    }

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWFastOBJ_Load(string path, out NativeMeshData data);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern void CWFastOBJ_Free(ref NativeMeshData data);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CWFastOBJ_GetLastError();

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CWFastOBJ_Version();

    // Public C# wrappers.
    public static int Load(string path, out NativeMeshData data) => CWFastOBJ_Load(path, out data);
    public static void Free(ref NativeMeshData data) => CWFastOBJ_Free(ref data);
    public static IntPtr GetLastError() => CWFastOBJ_GetLastError();
    public static IntPtr Version() => CWFastOBJ_Version();
}
