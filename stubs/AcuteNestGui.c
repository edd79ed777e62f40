/*
 * Stand-in for the product's native GUI library AcuteNestGui.dll, which is not in this
 * repository. When the process attaches it registers the toolbox window class, whose window
 * paints its background in the host skin colour last pushed through AcuteToolboxSetHostSkin.
 */
#include <windows.h>

/* The value the docker sends when it found no colour; no packed 0x00BBGGRR colour equals it. */
#define NO_COLOUR 0xFFFFFFFFu

static unsigned int g_skin = NO_COLOUR;

/* The toolbox window while it lives, so a new colour can repaint it. */
static HWND g_toolbox = NULL;

static LRESULT CALLBACK ToolboxProc(HWND hwnd, UINT msg, WPARAM wp, LPARAM lp)
{
    switch (msg)
    {
    case WM_CREATE:
        g_toolbox = hwnd;
        return 0;

    case WM_DESTROY:
        if (g_toolbox == hwnd)
            g_toolbox = NULL;
        return 0;

    case WM_ERASEBKGND:
    {
        RECT rc;
        /* The packed value is a COLORREF as it stands; the system brush must not be deleted. */
        HBRUSH brush = g_skin == NO_COLOUR ? GetSysColorBrush(COLOR_BTNFACE)
                                           : CreateSolidBrush((COLORREF)g_skin);
        GetClientRect(hwnd, &rc);
        FillRect((HDC)wp, &rc, brush);
        if (g_skin != NO_COLOUR)
            DeleteObject(brush);
        return 1;
    }
    }
    return DefWindowProcA(hwnd, msg, wp, lp);
}

BOOL WINAPI DllMain(HINSTANCE inst, DWORD reason, LPVOID reserved)
{
    (void)reserved;
    if (reason == DLL_PROCESS_ATTACH)
    {
        WNDCLASSA wc = { 0 };
        /* Global, so the feature library can create the window in its own module's name. */
        wc.style = CS_GLOBALCLASS;
        wc.lpfnWndProc = ToolboxProc;
        wc.hInstance = inst;
        wc.hCursor = LoadCursor(NULL, IDC_ARROW);
        wc.lpszClassName = "AcuteToolbox";
        RegisterClassA(&wc);
    }
    return TRUE;
}

/* Receives the host skin colour as 0x00BBGGRR, or NO_COLOUR, and repaints the toolbox. */
__declspec(dllexport) void __cdecl AcuteToolboxSetHostSkin(unsigned int bgr)
{
    g_skin = bgr;
    if (g_toolbox != NULL)
        InvalidateRect(g_toolbox, NULL, TRUE);
}
