/*
 * Hosts a native toolbox window inside a WPF user control by calling create and destroy exports of
 * a feature library from the HwndHost build and destroy overrides. When the create export is
 * missing or fails, a centred static text window is hosted instead. After the visual tree loads,
 * HostTheme starts its skin-colour timer, and destruction stops that timer before the native
 * teardown.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Acute
{
    /// <summary>
    /// Docker attach point inside CDR.
    /// </summary>
    public class ToolboxDockerControl : UserControl
    {
        /// <summary>
        /// The panel's whole content is the HwndHost, so the hosted native window fills whatever
        /// area the docker gives this control.
        /// </summary>
        public ToolboxDockerControl()
        {
            Content = new ToolboxHwndHost();
        }
    }

    internal sealed class ToolboxHwndHost : HwndHost
    {
        /// <summary>
        /// Win32 style bits for the fallback label: a visible child of the host window with its
        /// text centred.
        /// </summary>
        private const int WS_CHILD   = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int SS_CENTER  = 0x00000001;

        /// <summary>
        /// Window handle produced by BuildWindowCore: either the native toolbox or the fallback
        /// label. It is reset to zero after destruction.
        /// </summary>
        private IntPtr _child = IntPtr.Zero;

        /// <summary>
        /// True while _child is the fallback label, which no native export destroys.
        /// </summary>
        private bool _fallback;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string name);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName,
                                                    int style, int x, int y, int width, int height,
                                                    IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hwnd);

        /// <summary>
        /// Module handle shared by every host instance. Once a load succeeds it is kept; a failed
        /// load leaves it zero, so the next lookup tries again.
        /// </summary>
        private static IntPtr _feature = IntPtr.Zero;

        /// <summary>
        /// Resolve an export off AcuteFeature / AcuteFeature32.
        /// The matching dll is picked by the process bitness, first from the
        /// install directory and then by plain name.
        /// </summary>
        private static IntPtr ResolveFeatureProc(string name)
        {
            if (_feature == IntPtr.Zero)
            {
                bool x64 = IntPtr.Size == 8;
                string path = @"C:\Acute\CDR" + (x64 ? @"\dll\64\" : @"\dll\32\");
                string dll = x64 ? "AcuteFeature.dll" : "AcuteFeature32.dll";

                _feature = LoadLibrary(path + dll);
                if (_feature == IntPtr.Zero)
                    _feature = LoadLibrary(dll);
            }
            // A zero result means either the library or the named export is absent, and callers
            // treat both the same way.
            return _feature == IntPtr.Zero ? IntPtr.Zero : GetProcAddress(_feature, name);
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            try
            {
                IntPtr pfn = ResolveFeatureProc("AcuteToolboxCreateDocker");
                if (pfn != IntPtr.Zero)
                {
                    var fn = (CreateDockerDelegate)Marshal.GetDelegateForFunctionPointer(pfn, typeof(CreateDockerDelegate));
                    // The first argument is always zero. The returned handle becomes the hosted
                    // child, and zero signals failure.
                    _child = fn(IntPtr.Zero, hwndParent.Handle);
                }
            }
            catch
            {
                // Any exception from resolving or calling the export counts as failure, so the
                // fallback label below is created instead.
                _child = IntPtr.Zero;
            }

            if (_child == IntPtr.Zero)
            {
                _child = CreateWindowEx(0, "STATIC",
                                        "工具箱加载失败\n(AcuteFeature / AcuteNestGui 版本过旧或未部署)",
                                        WS_CHILD | WS_VISIBLE | SS_CENTER,
                                        0, 0, 200, 60,
                                        hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                _fallback = true;
            }

            // Starting the theme reader here, where this UserControl is being
            // composed, is too early: the visual tree is not complete yet.
            // The Dispatcher parks it until the tree has been loaded.
            try
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                                       new Action(() => { HostTheme.DumpIfAsked(this); HostTheme.Start(this); }));
            }
            catch
            {
            }

            return new HandleRef(this, _child);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            // Halts the periodic skin re-check started from BuildWindowCore; without this the
            // timer would keep ticking after this host is gone.
            HostTheme.Stop();

            try
            {
                IntPtr pfn = ResolveFeatureProc("AcuteToolboxDestroyDocker");
                if (pfn != IntPtr.Zero)
                {
                    var fn = (DestroyDockerDelegate)Marshal.GetDelegateForFunctionPointer(pfn, typeof(DestroyDockerDelegate));
                    // The destroy export takes no arguments and is called even when the hosted
                    // window is the fallback label.
                    fn();
                }
            }
            catch
            {
            }
            if (_fallback)
                DestroyWindow(hwnd.Handle);
            _fallback = false;
            _child = IntPtr.Zero;
        }

        /// <summary>
        /// Cdecl delegate shapes that must match the native exports exactly, or the call would
        /// unbalance the stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CreateDockerDelegate(IntPtr pApp, IntPtr parent);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DestroyDockerDelegate();
    }
}
