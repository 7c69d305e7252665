// Stand-in for the maker's native CWWebP plug-in, which can't be had here: the two calls that
// CWWebPNative makes, handing the decoding on to libwebp.
#include <webp/decode.h>

int CWWebPGetInfo(const uint8_t *data, int len, int *width, int *height)
{
  return WebPGetInfo(data, (size_t)len, width, height) ? 1 : 0;
}

// Decodes into the caller's buffer, 4 bytes a pixel, rows of width * 4 bytes.
int CWWebPDecodeRGBA(const uint8_t *data, int len, uint8_t *output, int outputLen, int *width, int *height)
{
  if (!WebPGetInfo(data, (size_t)len, width, height) || (long)*width * *height * 4 > outputLen)
    return 0;
  return WebPDecodeRGBAInto(data, (size_t)len, output, (size_t)outputLen, *width * 4) ? 1 : 0;
}
