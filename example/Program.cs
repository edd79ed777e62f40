/*
 * Example window that stands in for the host program, which is not available outside it. It does
 * the host's part and no more: a window with a toolbar on top, whose background is the skin colour
 * HostTheme reads, and the docker filling the rest.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Acute
{
    internal static class Program
    {
        /// <summary>
        /// Starts the window. The first argument, e.g. #3C3C3C, is the toolbar's colour; without
        /// it the toolbar is a fixed grey.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            Color skin = args.Length > 0
                ? (Color)ColorConverter.ConvertFromString(args[0])
                : Color.FromRgb(0x3C, 0x3C, 0x3C);

            var toolbar = new ToolBar();
            toolbar.Background = new SolidColorBrush(skin);

            var panel = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            panel.Children.Add(toolbar);
            // The last child of a DockPanel fills the remaining area, as the host's docker does.
            panel.Children.Add(new ToolboxDockerControl());

            var window = new Window();
            window.Title = "Acute toolbox example";
            window.Width = 400;
            window.Height = 600;
            window.Content = panel;

            new Application().Run(window);
        }
    }
}
