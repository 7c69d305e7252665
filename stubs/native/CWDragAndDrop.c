// Stand-in for the maker's native CWDragAndDrop plug-in, which hooks the player's window for dropped
// files and can't be had here. There is no window to hook, so what the system does on a drop is one
// more export, CWDragAndDrop_Drop: while installed, it hands the paths, joined by '\n', to the callback.
#include <stddef.h>

typedef void (*PathsCallback)(const char *utf8Paths);

static PathsCallback callback;
static int installed;

void CWDragAndDrop_SetCallback(PathsCallback cb) { callback = cb; }
int CWDragAndDrop_Install(void) { installed = 1; return 1; }
void CWDragAndDrop_Uninstall(void) { installed = 0; }
const char *CWDragAndDrop_Version(void) { return "CWDragAndDrop stand-in (drops through CWDragAndDrop_Drop)"; }

void CWDragAndDrop_Drop(const char *utf8Paths)
{
  if (installed && callback != NULL)
    callback(utf8Paths);
}
