/*
 * Stand-in for the product's native feature library, built as AcuteFeature.dll (64-bit) and
 * AcuteFeature32.dll (32-bit), which is not in this repository. It creates the toolbox window, of
 * the class that AcuteNestGui.dll registers, as a child of the docker's window, and destroys it.
 */
#include <windows.h>

static HWND g_toolbox = NULL;

/*
 * Returns the toolbox window, or NULL when the GUI library or its window class is missing, so the
 * docker shows its fallback label. The docker sizes the window, and passes no application object.
 */
__declspec(dllexport) HWND __cdecl AcuteToolboxCreateDocker(void *app, HWND parent)
{
    (void)app;
    /* By plain name, so the docker's skin push finds the same module already loaded. */
    if (LoadLibraryA("AcuteNestGui.dll") == NULL)
        return NULL;

    g_toolbox = CreateWindowExA(0, "AcuteToolbox", "", WS_CHILD | WS_VISIBLE,
                                0, 0, 0, 0, parent, NULL, NULL, NULL);
    return g_toolbox;
}

__declspec(dllexport) void __cdecl AcuteToolboxDestroyDocker(void)
{
    if (g_toolbox != NULL)
        DestroyWindow(g_toolbox);
    g_toolbox = NULL;
}
