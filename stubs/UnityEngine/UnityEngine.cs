// Stand-in for the Unity engine API (UnityEngine.dll), which is a host and not rebuilt here:
// only the members that MechaPaint's plug-in scripts call. Texture2D keeps its pixels bottom row
// first, as Unity does, and hands PNG coding on to System.Drawing. Application.isFocused and
// Time.unscaledDeltaTime are plain values that the host (the player stand-in, or a test) sets.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
  public class Object
  {
    // Nothing to release here: the garbage collector owns what a stand-in object holds.
    public static void Destroy(Object obj) { }
  }

  public class MonoBehaviour : Object { }

  public enum TextureFormat { RGBA32 = 4 }

  public struct Color32
  {
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
  }

  public struct Vector2
  {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
  }

  public struct Vector3
  {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
  }

  public class Texture2D : Object
  {
    public int width { get; private set; }
    public int height { get; private set; }
    private Color32[] pixels;

    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
      this.width = width;
      this.height = height;
      pixels = new Color32[width * height];
    }

    public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }

    public void SetPixels32(Color32[] colors)
    {
      if (colors.Length != pixels.Length)
        throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than possible.");
      colors.CopyTo(pixels, 0);
    }

    public void Apply(bool updateMipmaps) { }

    public bool LoadImage(byte[] data)
    {
      try
      {
        using (var bmp = new Bitmap(new MemoryStream(data)))
        {
          width = bmp.Width;
          height = bmp.Height;
          pixels = new Color32[width * height];
          CopyRows(bmp, true);
        }
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public byte[] EncodeToPNG()
    {
      using (var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
      using (var stream = new MemoryStream())
      {
        CopyRows(bmp, false);
        bmp.Save(stream, ImageFormat.Png);
        return stream.ToArray();
      }
    }

    // A bitmap holds BGRA rows top first; pixels holds rows bottom first.
    private void CopyRows(Bitmap bmp, bool read)
    {
      var locked = bmp.LockBits(new Rectangle(0, 0, width, height),
        read ? ImageLockMode.ReadOnly : ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
      var row = new byte[width * 4];
      for (int y = 0; y < height; y++)
      {
        IntPtr line = locked.Scan0 + (height - 1 - y) * locked.Stride;
        if (read)
          Marshal.Copy(line, row, 0, row.Length);
        for (int x = 0; x < width; x++)
        {
          int i = x * 4;
          ref Color32 p = ref pixels[y * width + x];
          if (read)
            p = new Color32(row[i + 2], row[i + 1], row[i], row[i + 3]);
          else
          {
            row[i] = p.b; row[i + 1] = p.g; row[i + 2] = p.r; row[i + 3] = p.a;
          }
        }
        if (!read)
          Marshal.Copy(row, 0, line, row.Length);
      }
      bmp.UnlockBits(locked);
    }
  }

  public static class Application
  {
    public static bool runInBackground;
    public static int targetFrameRate = -1;
    public static bool isFocused;
  }

  public static class Time
  {
    public static float unscaledDeltaTime;
  }

  public static class Debug
  {
    public static void Log(object message) { Console.WriteLine(message); }
    public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
  }
}

namespace AOT
{
  [AttributeUsage(AttributeTargets.Method)]
  public class MonoPInvokeCallbackAttribute : Attribute
  {
    public MonoPInvokeCallbackAttribute(Type type) { }
  }
}
