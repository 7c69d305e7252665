/*
 * Wraps the native CWUVAtlas library that unwraps a triangle mesh into a UV atlas. Unwrap or
 * Unwrap2 runs the unwrap and reports the sizes of the result, the caller allocates arrays of
 * those sizes, GetResult and GetChartInfo copy the data out, and FreeResult releases it. None of
 * these calls takes a handle, so the result lives inside the native library between calls.
 * GetProgress, RequestCancel, GetLastError and GetLastWarning read or signal that same
 * library-wide state. The imports are private, so the public static methods are the only way
 * outside code reaches them.
 */
using System.Runtime.InteropServices;

public static class CWUVAtlasNativeWindows
{
    const string LIB = "CWUVAtlas";

    /// <summary>
    /// The first unwrap variant takes positions, indices, normals and input UVs as parallel arrays
    /// with explicit counts, and returns the output sizes through six out parameters.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] 
    static extern int CWUVAtlas_Unwrap(
        float[] positions, int vertexCount,
        int[] indices, int indexCount,
        float[] normals, float[] uvs,
        int resolution, int padding,
        int bruteForce, int maxIterations, float normalSeamWeight,
        out int outVertexCount, out int outIndexCount,
        out int outAtlasWidth, out int outAtlasHeight,
        out int outChartCount, out float outUtilization);

    /// <summary>
    /// Copies out the last result; the arrays must be sized from the vertex and index counts that
    /// the preceding unwrap returned.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] 
    static extern int CWUVAtlas_GetResult(
        [Out] float[] outUvs, [Out] int[] outIndices, [Out] int[] outXrefs);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] 
    static extern void CWUVAtlas_FreeResult();

    /// <summary>
    /// Error and warning text are returned as raw pointers, leaving conversion and ownership to the
    /// caller.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] 
    static extern System.IntPtr CWUVAtlas_GetLastError();

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] 
    static extern System.IntPtr CWUVAtlas_GetLastWarning();

    /// <summary>
    /// Returns a progress value and writes the current stage into outStage.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] 
    static extern int CWUVAtlas_GetProgress(out int outStage);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] 
    static extern void CWUVAtlas_RequestCancel();

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] 
    static extern int CWUVAtlas_Version();

    /// <summary>
    /// Extends the first variant with per-face arrays (groups, ignore flags, density) sharing one
    /// faceCount, along with chart limits and a density repacking switch passed as an int.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWUVAtlas_Unwrap2(
        float[] positions, int vertexCount,
        int[] indices, int indexCount,
        float[] normals, float[] uvs,
        int[] faceGroups, int[] faceIgnore, float[] faceDensity, int faceCount,
        int resolution, int padding,
        int bruteForce, int maxIterations, float normalSeamWeight,
        float maxChartArea, float maxBoundaryLength, float maxCost,
        int repackForDensity,
        out int outVertexCount, out int outIndexCount,
        out int outAtlasWidth, out int outAtlasHeight,
        out int outChartCount, out float outUtilization);

    /// <summary>
    /// Fills per-vertex chart indices and per-chart material values; chartCapacity bounds the
    /// second array.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWUVAtlas_GetChartInfo(
        [Out] int[] outChartIndexPerVertex, [Out] int[] outChartMaterial, int chartCapacity);


    // Public C# wrappers.
    public struct UnwrapCounts { public int vertexCount, indexCount, atlasWidth, atlasHeight, chartCount; public float utilization; }

    public static int Unwrap(float[] positions, int vertexCount,
        int[] indices, int indexCount,
        float[] normals, float[] uvs,
        int resolution, int padding,
        int bruteForce, int maxIterations, float normalSeamWeight,
        out UnwrapCounts counts)
    {
        // Zeroes all six fields so counts is fully assigned before its fields are handed to the
        // native call as separate out arguments.
        counts = default;
        return CWUVAtlas_Unwrap(positions, vertexCount, indices, indexCount, normals, uvs,
            resolution, padding, bruteForce, maxIterations, normalSeamWeight,
            out counts.vertexCount, out counts.indexCount,
            out counts.atlasWidth, out counts.atlasHeight,
            out counts.chartCount, out counts.utilization);
    }

    public static int GetResult(float[] outUvs, int[] outIndices, int[] outXrefs)
        => CWUVAtlas_GetResult(outUvs, outIndices, outXrefs);
    public static void FreeResult() => CWUVAtlas_FreeResult();
    public static System.IntPtr GetLastError() => CWUVAtlas_GetLastError();
    public static System.IntPtr GetLastWarning() => CWUVAtlas_GetLastWarning();
    public static int GetProgress(out int stage) => CWUVAtlas_GetProgress(out stage);
    public static void RequestCancel() => CWUVAtlas_RequestCancel();
    public static int Version() => CWUVAtlas_Version();

    public static int Unwrap2(float[] positions, int vertexCount,
        int[] indices, int indexCount,
        float[] normals, float[] uvs,
        int[] faceGroups, int[] faceIgnore, float[] faceDensity, int faceCount,
        int resolution, int padding,
        int bruteForce, int maxIterations, float normalSeamWeight,
        float maxChartArea, float maxBoundaryLength, float maxCost,
        int repackForDensity,
        out UnwrapCounts counts)
    {
        // Same zeroing as in Unwrap, followed by the same field-by-field binding of the out
        // results.
        counts = default;
        return CWUVAtlas_Unwrap2(positions, vertexCount, indices, indexCount, normals, uvs,
            faceGroups, faceIgnore, faceDensity, faceCount,
            resolution, padding, bruteForce, maxIterations, normalSeamWeight,
            maxChartArea, maxBoundaryLength, maxCost, repackForDensity,
            out counts.vertexCount, out counts.indexCount,
            out counts.atlasWidth, out counts.atlasHeight,
            out counts.chartCount, out counts.utilization);
    }

    public static int GetChartInfo(int[] chartOfVertex, int[] chartMaterial, int chartCapacity)
        => CWUVAtlas_GetChartInfo(chartOfVertex, chartMaterial, chartCapacity);
}
