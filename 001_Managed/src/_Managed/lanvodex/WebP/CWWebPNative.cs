/*
 * Declares entry points of the native CWWebP library for reading WebP image size and decoding to
 * RGBA, with public wrappers that forward to them unchanged. GetInfo reports width and height,
 * which can size the buffer passed to DecodeRGBA.
 */
using System;
using System.Runtime.InteropServices;

public static class CWWebPNative
{
    const string LIB = "CWWebP";

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWWebPGetInfo(byte[] data, int len, out int width, out int height);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWWebPDecodeRGBA(byte[] data, int len,
                            IntPtr output, int outputLen,
                            out int width, out int height);

    // Public wrappers
    public static int GetInfo(byte[] data, int len, out int width, out int height) {
        return CWWebPGetInfo(data, len, out width, out height);
    }
    /// <summary>
    /// output is a raw pointer to caller memory of outputLen bytes; at 4 bytes per RGBA pixel, a
    /// 2x3 image needs 2*3*4 = 24.
    /// </summary>
    public static int DecodeRGBA(byte[] data, int len,
                                 IntPtr output,
                                 int outputLen,
                                 out int width, out int height) {
        return CWWebPDecodeRGBA(data, len, output, outputLen, out width, out height);
    }
}
