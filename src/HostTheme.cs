/*
 * Finds the host's skin colour by scanning WPF visual trees for the widest solid-backed toolbar,
 * command bar or ribbon, and sends it as a packed BGR value to a native GUI library. Start pushes
 * once, then a five-second DispatcherTimer repeats the check. PushOnce resolves the colour, skips
 * unchanged values and calls SetHostSkin. Resolve reuses a weakly held toolbar while it stays
 * attached, otherwise scans every presentation source in the process, and finally falls back to
 * the host's ancestors. When a marker file exists, DumpIfAsked writes the ancestors, resource
 * colours and solid-backed elements of every island to a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Acute
{
    /// <summary>
    /// Read CorelDRAW's own colours out of its WPF toolbars and ribbons and
    /// hand them to <c>AcuteNestGui.dll</c>, so the toolbox matches the host
    /// skin instead of being hard-coded.
    /// </summary>
    internal static class HostTheme
    {
        /// <summary>
        /// Last value sent, in the packing PushOnce builds. It starts equal to the no-colour
        /// sentinel 0xFFFFFFFF, so nothing is pushed until a colour is first found. Stop does not
        /// reset it, so after a restart only a changed colour is sent.
        /// </summary>
        private static uint _pushed = 0xFFFFFFFFu;
        /// <summary>
        /// Handle of the native GUI module, looked up on the first push and kept once non-zero.
        /// </summary>
        private static IntPtr _gui = IntPtr.Zero;

        /// <summary>Directory of the opt-in tree dump.</summary>
        private const string kDumpDir = @"C:\Acute\CDR\ri";

        /// <summary>
        /// The toolbar whose Background was last read, kept while it stays
        /// attached to a presentation source.
        /// </summary>
        private static WeakReference _cached;

        /// <summary>
        /// The skin is re-read periodically. Only the re-check is periodic;
        /// the push is idempotent by colour value.
        /// </summary>
        private static DispatcherTimer _timer;

        /// <summary>
        /// Pushes immediately, then starts the timer. The timer is created only on the first call,
        /// so its tick keeps using the visual from that first call even when Start runs again with
        /// another.
        /// </summary>
        public static void Start(Visual self)
        {
            try
            {
                PushOnce(self);

                if (_timer == null)
                {
                    _timer = new DispatcherTimer(DispatcherPriority.Background);
                    _timer.Interval = TimeSpan.FromSeconds(5);
                    _timer.Tick += delegate { PushOnce(self); };
                }
                _timer.Start();
            }
            catch
            {
            }
        }

        public static void Stop()
        {
            try { if (_timer != null) _timer.Stop(); } catch { }
        }

        private static void PushOnce(Visual self)
        {
            try
            {
                Color? bg = Resolve(self);
                // Packs the colour as 0x00BBGGRR: R=0x20, G=0x40, B=0x60 gives 0x00604020. No
                // colour gives the sentinel 0xFFFFFFFF, which no packed colour can equal because
                // their top byte is always zero.
                uint bgr = bg.HasValue
                    ? (uint)(bg.Value.R | (bg.Value.G << 8) | (bg.Value.B << 16))
                    : 0xFFFFFFFFu;

                if (bgr == _pushed)
                    return;
                // Recorded before the native call, so a call that throws is not retried for the
                // same colour.
                _pushed = bgr;

                SetHostSkin(bgr);
            }
            catch
            {
            }
        }

        private static Color? Resolve(Visual self)
        {
            // Keep the toolbar once located, as long as it is still attached
            // and still has a readable background.
            if (_cached != null)
            {
                // The weak reference lets a toolbar removed by the host be collected. A collected
                // target, a detached element, or a background that is no longer solid and opaque
                // all drop the cache and force a full scan.
                var cached = _cached.Target as FrameworkElement;
                if (cached != null && PresentationSource.FromVisual(cached) != null)
                {
                    Color? c = BackgroundOf(cached);
                    if (c.HasValue)
                        return c;
                }
                _cached = null;
            }

            // Walk roots in enumeration order, own island first.
            foreach (var ps in EnumSources(self))
            {
                var toolbar = FindToolbar(ps.RootVisual);
                if (toolbar == null)
                    continue;
                // FindToolbar only returns elements with a readable background, so the first
                // island with a match normally ends the loop. Islands with no match are skipped.
                _cached = new WeakReference(toolbar);
                Color? c = BackgroundOf(toolbar);
                if (c.HasValue)
                    return c;
            }

            // Nothing hosted in this process has a toolbar to read. Fall back
            // to whatever background the direct ancestors carry.
            return AncestorBackground(self);
        }

        /// <summary>
        /// Locate the widest ToolBar / CommandBar / Ribbon that carries a
        /// solid background.
        /// </summary>
        private static FrameworkElement FindToolbar(Visual root)
        {
            FrameworkElement best = null;
            double bestW = 0;

            // Depths 0 through 40 are visited, since Walk stops only when the depth exceeds the
            // limit.
            Walk(root, 0, 40, delegate(DependencyObject d, int depth)
            {
                var fe = d as FrameworkElement;
                if (fe == null || fe.ActualWidth < 80)
                    return;

                // Matching is a case-insensitive substring test on the runtime type name, so any
                // class whose name contains one of these words qualifies, including derived or
                // host-specific types.
                string type = fe.GetType().Name;
                bool isToolbar =
                    type.IndexOf("ToolBar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("CommandBar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("Ribbon", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isToolbar)
                    return;

                Color? c = BackgroundOf(fe);
                if (!c.HasValue)
                    return;

                // The strict comparison keeps the first of equally wide candidates in walk order.
                if (fe.ActualWidth > bestW)
                {
                    bestW = fe.ActualWidth;
                    best = fe;
                }
            });

            return best;
        }

        /// <summary>
        /// The nearest of the docker host's direct ancestors that carries a
        /// solid brush.
        /// </summary>
        private static Color? AncestorBackground(Visual self)
        {
            DependencyObject node = self;
            // Depth 0 is the host itself, so its own background wins over any ancestor. The climb
            // stops after 24 nodes or at the tree root.
            for (int depth = 0; node != null && depth < 24; depth++,
                 node = VisualTreeHelper.GetParent(node))
            {
                var fe = node as FrameworkElement;
                if (fe == null)
                    continue;

                Color? c = BackgroundOf(fe);
                if (c.HasValue)
                    return c;
            }
            return null;
        }

        /// <summary>
        /// The solid, (nearly) opaque Background of a Control, Panel or Border.
        /// </summary>
        private static Color? BackgroundOf(FrameworkElement fe)
        {
            // Control, Panel and Border are separate branches of the WPF hierarchy, so at most one
            // of these three lookups can supply a brush.
            Control c = fe as Control;
            Brush b = c != null ? c.Background : null;
            if (b == null)
            {
                Panel p = fe as Panel;
                if (p != null)
                    b = p.Background;
            }
            if (b == null)
            {
                Border border = fe as Border;
                if (border != null)
                    b = border.Background;
            }

            SolidColorBrush sb = b as SolidColorBrush;
            // Gradient, image and translucent brushes are rejected. Alpha 249 fails and 250 to 255
            // pass; the returned colour keeps its alpha, although PushOnce drops it.
            if (sb == null || sb.Color.A < 250)
                return null;

            return sb.Color;
        }

        /// <summary>
        /// Every island currently hosted in this process,
        /// <paramref name="self"/>'s own island first.
        /// </summary>
        private static List<PresentationSource> EnumSources(Visual self)
        {
            var result = new List<PresentationSource>();
            // If enumeration throws, the sources gathered up to that point are still returned.
            try
            {
                // The own island goes first so Resolve prefers the toolbar nearest the docker. It
                // is excluded from the second pass so it is not listed twice.
                PresentationSource own = PresentationSource.FromVisual(self);
                if (own != null && own.RootVisual != null)
                    result.Add(own);

                foreach (PresentationSource ps in PresentationSource.CurrentSources)
                {
                    if (ps != null && ps.RootVisual != null && ps != own)
                        result.Add(ps);
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Root of the island hosting <paramref name="self"/>, resolved
        /// through <c>PresentationSource.FromVisual</c>, or else the topmost
        /// visual ancestor.
        /// </summary>
        private static Visual RootOf(Visual self)
        {
            PresentationSource ps = PresentationSource.FromVisual(self);
            if (ps != null && ps.RootVisual != null)
                return ps.RootVisual;

            DependencyObject n = self;
            DependencyObject top = self;
            for (int i = 0; n != null && i < 64; i++,
                 n = VisualTreeHelper.GetParent(n))
            {
                top = n;
            }
            return top as Visual;
        }

        /// <summary>
        /// Visits every visual node below <paramref name="node"/> up to
        /// <paramref name="maxDepth"/>.
        /// </summary>
        private static void Walk(DependencyObject node, int depth, int maxDepth,
                                 Action<DependencyObject, int> visit)
        {
            if (node == null || depth > maxDepth)
                return;

            // Pre-order: a node is visited before any of its children.
            visit(node, depth);

            int n = 0;
            // A node whose children cannot be counted is still visited, but its subtree is
            // skipped.
            try { n = VisualTreeHelper.GetChildrenCount(node); }
            catch { return; }

            for (int i = 0; i < n; i++)
                Walk(VisualTreeHelper.GetChild(node, i), depth + 1, maxDepth, visit);
        }

        // ------------------------------------------------------------- skin push

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string name);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetHostSkinDelegate(uint bgr);

        private static void SetHostSkin(uint bgr)
        {
            if (_gui == IntPtr.Zero)
            {
                // A module already loaded in the process is reused. Only when none is loaded is
                // the bitness-specific copy loaded from the install directory.
                _gui = GetModuleHandle("AcuteNestGui.dll");
                if (_gui == IntPtr.Zero)
                {
                    string path = @"C:\Acute\CDR\dll\" +
                                  (IntPtr.Size == 8 ? "64" : "32") + @"\";
                    _gui = LoadLibrary(path + "AcuteNestGui.dll");
                }
            }

            if (_gui == IntPtr.Zero)
                return;

            // The export is looked up on every push, which happens only when the colour changes. A
            // library without this export makes the push a no-op.
            IntPtr pfn = GetProcAddress(_gui, "AcuteToolboxSetHostSkin");
            if (pfn == IntPtr.Zero)
                return;

            var fn = (SetHostSkinDelegate)Marshal.GetDelegateForFunctionPointer(
                pfn, typeof(SetHostSkinDelegate));
            fn(bgr);
        }

        // ----------------------------------------------------------------- dump

        public static void DumpIfAsked(Visual self)
        {
            try
            {
                // The dump runs only when a marker file exists in the dump directory, and each run
                // appends to the same file.
                if (!File.Exists(Path.Combine(kDumpDir, "toolbox_theme.enable")))
                    return;

                var sb = new StringBuilder();
                sb.AppendLine("== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                              "  bitness=" + (IntPtr.Size * 8));
                sb.AppendLine("Application.Current = " +
                              (Application.Current == null ? "(null)" :
                               Application.Current.GetType().FullName));

                sb.AppendLine("-- ancestors of the docker content --");
                DependencyObject node = self;
                for (int depth = 0; node != null && depth < 24; depth++,
                     node = VisualTreeHelper.GetParent(node))
                {
                    var fe = node as FrameworkElement;
                    Color? bg = fe == null ? null : BackgroundOf(fe);
                    int nres = fe == null || fe.Resources == null
                        ? 0 : fe.Resources.Count;
                    sb.AppendLine(string.Format("  [{0}] {1}{2}{3}",
                        depth,
                        node.GetType().FullName,
                        bg.HasValue ? "  bg=" + Hex(bg.Value) : "",
                        nres > 0 ? "  res=" + nres : ""));

                    // Only elements with their own resources get their colour entries listed, indented
                    // under that ancestor's line.
                    if (nres > 0)
                        DumpDict(sb, fe.Resources, "      ");
                }

                if (Application.Current != null && Application.Current.Resources != null)
                {
                    sb.AppendLine("-- Application.Current.Resources --");
                    DumpDict(sb, Application.Current.Resources, "  ");
                }

                List<PresentationSource> srcs = EnumSources(self);
                sb.AppendLine("-- PresentationSource.CurrentSources: " +
                              srcs.Count + " island(s) --");

                for (int i = 0; i < srcs.Count; i++)
                {
                    PresentationSource ps = srcs[i];
                    FrameworkElement r = ps.RootVisual as FrameworkElement;
                    string hwnd = "";
                    try
                    {
                        var hs = ps as HwndSource;
                        if (hs != null)
                            hwnd = "  hwnd=" + hs.Handle.ToInt64().ToString("x");
                    }
                    catch
                    {
                    }

                    sb.AppendLine(string.Format("  [island {0}] root={1}{2}{3}",
                        i,
                        ps.RootVisual == null ? "(null)" : ps.RootVisual.GetType().FullName,
                        hwnd,
                        r != null ? string.Format("  {0}x{1}",
                            (int)r.ActualWidth, (int)r.ActualHeight) : ""));

                    if (r != null && r.Resources != null && r.Resources.Count > 0)
                        DumpDict(sb, r.Resources, "      ");

                    int lines = 0;
                    Walk(ps.RootVisual, 0, 40, delegate(DependencyObject d, int depth)
                    {
                        // The cap counts written lines and is checked before writing, so each island
                        // gets at most 401 element lines. The walk itself still visits every node down
                        // to depth 40.
                        if (lines > 400)
                            return;
                        var fe = d as FrameworkElement;
                        // Elements narrower than 40 or shorter than 8 device-independent units, and
                        // those without a solid opaque background, are left out of the dump.
                        if (fe == null || fe.ActualWidth < 40 || fe.ActualHeight < 8)
                            return;
                        Color? bg = BackgroundOf(fe);
                        if (!bg.HasValue)
                            return;

                        string pos = "";
                        try
                        {
                            // PointToScreen throws for an element not connected to a presentation
                            // source; in that case the position is left out.
                            Point sp = fe.PointToScreen(new Point(0, 0));
                            pos = string.Format("  @{0},{1} {2}x{3}",
                                (int)sp.X, (int)sp.Y,
                                (int)fe.ActualWidth, (int)fe.ActualHeight);
                        }
                        catch
                        {
                        }
                        sb.AppendLine(string.Format("    {0}{1}  bg={2}{3}",
                            new string(' ', Math.Min(depth, 16)),
                            fe.GetType().FullName, Hex(bg.Value), pos));
                        lines++;
                    });
                }

                File.AppendAllText(Path.Combine(kDumpDir, "toolbox_theme.dump"),
                                   sb.ToString());
            }
            catch
            {
            }
        }

        private static void DumpDict(StringBuilder sb, ResourceDictionary rd, string pad)
        {
            if (rd == null)
                return;
            try
            {
                foreach (object k in rd.Keys)
                {
                    object v = null;
                    // A value that throws on lookup is treated as absent, so one bad entry does
                    // not stop the listing.
                    try { v = rd[k]; } catch { }

                    // Only solid brushes and raw Color values are written. Color entries are
                    // tagged to tell them apart from brushes.
                    SolidColorBrush sc = v as SolidColorBrush;
                    if (sc != null)
                        sb.AppendLine(pad + k + " = " + Hex(sc.Color));
                    else if (v is Color)
                        sb.AppendLine(pad + k + " = " + Hex((Color)v) + " (Color)");
                }

                // Merged dictionaries are listed recursively, each level indented two more spaces.
                foreach (ResourceDictionary merged in rd.MergedDictionaries)
                    DumpDict(sb, merged, pad + "  ");
            }
            catch
            {
            }
        }

        private static string Hex(Color c)
        {
            // Lowercase RRGGBB without alpha: R=0x20, G=0x40, B=0x60 gives #204060.
            return string.Format("#{0:x2}{1:x2}{2:x2}", c.R, c.G, c.B);
        }
    }
}
