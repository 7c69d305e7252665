/*
 * Holds a single global switch, false until some code sets it.
 */
using UnityEngine;

public static class CWMenuBarShortcutGate
{
    public static bool SuppressMenuOwnedShortcuts;

}
