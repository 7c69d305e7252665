// Stand-in for the maker's native CWClipboard plug-in and for the Windows clipboard calls that
// CWClipboardBridge makes (user32.dll, kernel32.dll, shell32.dll), none of which can be had here.
// It hands the work on to the X clipboard (the CLIPBOARD selection) through xclip, and PNG coding to
// libpng. The registered "PNG" format stands for the image/png target, CF_HDROP for text/uri-list.
// With no X display, or nothing of that kind on the clipboard, each call answers no.
#include <iconv.h>
#include <png.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CF_HDROP 15
#define CF_PNG 0xC000

// A clipboard handle: a target's bytes and their count.
typedef struct
{
  size_t size;
  unsigned char data[];
} Block;

static Block *held; // what GetClipboardData gave, until CloseClipboard

// Reads a target off the X clipboard as it is, '\0' after its bytes; NULL where it gives nothing.
static Block *Read(const char *target)
{
  char command[96];
  snprintf(command, sizeof command, "xclip -selection clipboard -t %s -o 2>/dev/null", target);
  FILE *pipe = getenv("DISPLAY") != NULL ? popen(command, "r") : NULL;
  if (pipe == NULL)
    return NULL;
  size_t capacity = 4096, n;
  Block *block = malloc(sizeof(Block) + capacity);
  block->size = 0;
  while ((n = fread(block->data + block->size, 1, capacity - block->size, pipe)) > 0)
    if ((block->size += n) == capacity)
      block = realloc(block, sizeof(Block) + (capacity *= 2));
  pclose(pipe);
  block->data[block->size] = '\0';
  if (block->size > 0)
    return block;
  free(block);
  return NULL;
}

// Whether the X clipboard lists the target among its TARGETS (xclip answers any target it is asked for).
static int Offered(const char *target)
{
  Block *targets = target != NULL ? Read("TARGETS") : NULL;
  int offered = 0;
  char *rest, *line = targets != NULL ? strtok_r((char *)targets->data, "\r\n", &rest) : NULL;
  for (; line != NULL; line = strtok_r(NULL, "\r\n", &rest))
    offered |= strcmp(line, target) == 0;
  free(targets);
  return offered;
}

// Reads a target off the X clipboard; NULL where the clipboard does not offer it.
static Block *Fetch(const char *target)
{
  return Offered(target) ? Read(target) : NULL;
}

static const char *Target(unsigned int format)
{
  return format == CF_PNG ? "image/png" : format == CF_HDROP ? "text/uri-list" : NULL;
}

// Turns a text/uri-list, in place, into the paths of its file:// URIs, percent-decoded, each ended by '\0'.
static void UriListToPaths(Block *block)
{
  char *out = (char *)block->data;
  const char *in = out, *end = in + block->size;
  while (in < end)
  {
    const char *eol = memchr(in, '\n', end - in);
    if (eol == NULL)
      eol = end;
    const char *p = strncmp(in, "file://", 7) == 0 ? memchr(in + 7, '/', eol - in - 7) : NULL;
    if (p != NULL)
    {
      for (; p < eol && *p != '\r'; p++)
      {
        if (*p != '%' || eol - p <= 2)
        {
          *out++ = *p;
          continue;
        }
        char hex[3] = { p[1], p[2], 0 };
        *out++ = (char)strtol(hex, NULL, 16);
        p += 2;
      }
      *out++ = '\0';
    }
    in = eol + 1;
  }
  block->size = out - (char *)block->data;
}

// ---- user32.dll ----
unsigned int RegisterClipboardFormatW(const uint16_t *name)
{
  return name[0] == 'P' && name[1] == 'N' && name[2] == 'G' && name[3] == 0 ? CF_PNG : 0;
}

int IsClipboardFormatAvailable(unsigned int format) { return Offered(Target(format)); }

int OpenClipboard(void *owner) { return 1; }

int CloseClipboard(void)
{
  free(held);
  held = NULL;
  return 1;
}

Block *GetClipboardData(unsigned int format)
{
  free(held);
  held = Fetch(Target(format));
  if (held != NULL && format == CF_HDROP)
    UriListToPaths(held);
  return held;
}

// ---- kernel32.dll ----
void *GlobalLock(Block *block) { return block != NULL ? block->data : NULL; }
int GlobalUnlock(Block *block) { return 0; }
size_t GlobalSize(Block *block) { return block != NULL ? block->size : 0; }

// ---- shell32.dll ----
// As Windows: index 0xFFFFFFFF gives the count, a null buffer the length, else the path copied as UTF-16.
unsigned int DragQueryFileW(Block *drop, unsigned int index, uint16_t *buffer, unsigned int capacity)
{
  unsigned int count = 0;
  char *path = (char *)drop->data, *end = path + drop->size;
  for (; path < end && count != index; path += strlen(path) + 1)
    count++;
  if (index == 0xFFFFFFFF)
    return count;
  if (path >= end)
    return 0;
  uint16_t wide[4096];
  char *out = (char *)wide;
  size_t inLeft = strlen(path), outLeft = sizeof wide;
  iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
  iconv(utf16, &path, &inLeft, &out, &outLeft);
  iconv_close(utf16);
  unsigned int length = (sizeof wide - outLeft) / 2;
  if (buffer == NULL || capacity == 0)
    return buffer == NULL ? length : 0;
  if (length >= capacity)
    length = capacity - 1;
  memcpy(buffer, wide, length * 2);
  buffer[length] = 0;
  return length;
}

// ---- CWClipboard ----
int CWClipboard_HasImage(void) { return IsClipboardFormatAvailable(CF_PNG); }

// Decodes the clipboard's PNG into a malloc'd BGRA buffer, top row first.
int CWClipboard_GetImageBGRA(unsigned char **data, int *width, int *height)
{
  *data = NULL;
  *width = *height = 0;
  Block *png = Fetch("image/png");
  if (png == NULL)
    return 0;
  png_image image = { .version = PNG_IMAGE_VERSION };
  int ok = png_image_begin_read_from_memory(&image, png->data, png->size);
  if (ok)
  {
    image.format = PNG_FORMAT_BGRA;
    *data = malloc(PNG_IMAGE_SIZE(image));
    ok = png_image_finish_read(&image, NULL, *data, 0, NULL);
  }
  free(png);
  png_image_free(&image);
  if (!ok)
  {
    free(*data);
    *data = NULL;
    return 0;
  }
  *width = image.width;
  *height = image.height;
  return 1;
}

void CWClipboard_FreeImage(unsigned char *data) { free(data); }

// Encodes top-row-first BGRA as a PNG and puts it on the clipboard as image/png.
int CWClipboard_SetImageBGRA(const unsigned char *data, int width, int height)
{
  png_image image = { .version = PNG_IMAGE_VERSION, .width = width, .height = height, .format = PNG_FORMAT_BGRA };
  png_alloc_size_t size = 0;
  if (getenv("DISPLAY") == NULL || !png_image_write_to_memory(&image, NULL, &size, 0, data, 0, NULL))
    return 0;
  void *png = malloc(size);
  FILE *pipe = NULL;
  int ok = png_image_write_to_memory(&image, png, &size, 0, data, 0, NULL) &&
    (pipe = popen("xclip -selection clipboard -t image/png -i >/dev/null 2>&1", "w")) != NULL &&
    fwrite(png, 1, size, pipe) == size;
  if (pipe != NULL)
    ok = pclose(pipe) == 0 && ok;
  free(png);
  return ok;
}

const char *CWClipboard_Version(void) { return "CWClipboard stand-in (X clipboard through xclip)"; }
