using System;
using System.Windows;

namespace GarsaZo.App
{
    /// <summary>
    /// The code-only start: UiShell.Create builds the window, or a plain fallback, and the
    /// application runs until that window closes. The only argument read is --ui-cache.
    /// </summary>
    public sealed class App : Application
    {
        [STAThread]
        public static int Main(string[] args)
        {
            App app = new App();
            // Create may show the guard dialog before any main window exists, and its XAML window
            // is created even when the fallback is returned instead, so nothing closing during
            // Create may end the application.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Window win = UiShell.Create(args);
            app.MainWindow = win;
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            return app.Run(win);
        }
    }
}
