// Stand-in for the MechaPaint Unity player that the launcher starts: the engine is a host and is not rebuilt
// here. It prints its working folder and arguments, then what the clipboard holds; it hosts
// CWDragDropReceiver as the engine would, takes the files it was started with as one drop, and opens each
// dropped file with the bridge for its kind.
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

public static class Program
{
  [DllImport("CWDragAndDrop", CallingConvention = CallingConvention.Cdecl)]
  private static extern void CWDragAndDrop_Drop(string utf8Paths);

  public static void Main(string[] args)
  {
    Console.WriteLine(Environment.CurrentDirectory);
    foreach (string arg in args)
      Console.WriteLine(arg);
    Console.WriteLine("clipboard image: " +
      (CWClipboardBridge.TryGetImageTexture(out Texture2D image) ? image.width + "x" + image.height : "none"));
    Console.WriteLine("clipboard files: " +
      (CWClipboardBridge.TryGetFilePaths(out string[] files) ? string.Join(", ", files) : "none"));

    var receiver = new CWDragDropReceiver();
    receiver.FilesDropped = paths => Array.ForEach(paths, Open);
    receiver.Awake();
    receiver.Start();
    CWDragAndDrop_Drop(string.Join("\n", args));
    receiver.Update();
    receiver.OnDestroy();
  }

  private static void Open(string path)
  {
    Console.WriteLine("dropped: " + path);
    try
    {
      switch (Path.GetExtension(path).ToLowerInvariant())
      {
        case ".obj": OpenObj(path); break;
        case ".usda": OpenUsd(path); break;
        case ".webp": OpenWebP(path); break;
        case ".png":
          Console.WriteLine("  copied to the clipboard: " + CWClipboardBridge.TrySetImagePng(File.ReadAllBytes(path)));
          break;
        default: Console.WriteLine("  error: no bridge opens " + Path.GetExtension(path) + " files"); break;
      }
    }
    catch (Exception ex)
    {
      Console.WriteLine("  error: " + ex.Message);
    }
  }

  private static void OpenObj(string path)
  {
    if (!CWFastOBJBridge.TryLoad(path, out CWFastOBJBridge.MeshData mesh, out string error))
      throw new Exception(error);
    var positions = new float[mesh.positions.Length * 3];
    for (int i = 0; i < mesh.positions.Length; i++)
    {
      positions[i * 3] = mesh.positions[i].x;
      positions[i * 3 + 1] = mesh.positions[i].y;
      positions[i * 3 + 2] = mesh.positions[i].z;
    }
    if (CWUVAtlasNativeWindows.Unwrap(positions, mesh.positions.Length, mesh.indices, mesh.indices.Length,
        null, null, 1024, 2, 0, 1, 0f, out CWUVAtlasNativeWindows.UnwrapCounts counts) != 1)
      throw new Exception(Marshal.PtrToStringAnsi(CWUVAtlasNativeWindows.GetLastError()));
    CWUVAtlasNativeWindows.GetResult(new float[counts.vertexCount * 2], new int[counts.indexCount], new int[counts.vertexCount]);
    Console.WriteLine("  obj: " + counts.vertexCount + " vertices, " + mesh.generatedTriangles + " triangles, " +
      counts.chartCount + " charts, atlas " + counts.atlasWidth + "x" + counts.atlasHeight);
    CWUVAtlasNativeWindows.FreeResult();
  }

  private static void OpenUsd(string path)
  {
    if (CWUSDNative.CWUSD_Load(path, out IntPtr scene) != 1)
      throw new Exception(Marshal.PtrToStringAnsi(CWUSDNative.CWUSD_GetLastError()));
    CWUSDNative.CWUSD_GetSceneInfo(scene, out ulong meshCount, out ulong nodeCount, out int upAxis, out double metersPerUnit);
    Console.WriteLine("  usd: up axis " + (upAxis == 1 ? "Z" : "Y") + ", " + metersPerUnit + " m per unit");
    for (ulong i = 0; i < meshCount; i++)
    {
      CWUSDNative.CWUSD_GetMeshInfo(scene, i, out ulong vertices, out ulong indices, out int normals, out int uvs);
      Console.WriteLine("  mesh " + Marshal.PtrToStringAnsi(CWUSDNative.CWUSD_GetMeshName(scene, i)) + ": " +
        vertices + " vertices, " + indices + " indices");
    }
    for (ulong i = 0; i < nodeCount; i++)
    {
      CWUSDNative.CWUSD_GetNode(scene, i, out int mesh, new double[16], 16);
      Console.WriteLine("  node " + Marshal.PtrToStringAnsi(CWUSDNative.CWUSD_GetNodeName(scene, i)) + ": mesh " + mesh);
    }
    CWUSDNative.CWUSD_Free(scene);
  }

  private static void OpenWebP(string path)
  {
    byte[] data = File.ReadAllBytes(path);
    if (CWWebPNative.GetInfo(data, data.Length, out int width, out int height) != 1)
      throw new Exception("not a WebP image");
    IntPtr pixels = Marshal.AllocHGlobal(width * height * 4);
    try
    {
      if (CWWebPNative.DecodeRGBA(data, data.Length, pixels, width * height * 4, out width, out height) != 1)
        throw new Exception("WebP decoding failed");
      Console.WriteLine("  webp: " + width + "x" + height + ", first pixel RGBA " +
        BitConverter.ToString(new[] { Marshal.ReadByte(pixels, 0), Marshal.ReadByte(pixels, 1),
          Marshal.ReadByte(pixels, 2), Marshal.ReadByte(pixels, 3) }));
    }
    finally
    {
      Marshal.FreeHGlobal(pixels);
    }
  }
}
