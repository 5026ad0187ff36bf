using System.Windows;

namespace GarsaZo.App
{
    /// <summary>
    /// The App's message box, the framework's MessageBox. A box with Cancel answers Cancel when it
    /// is closed without a choice, and a Yes/No box cannot be closed without one, so a closed box
    /// never reads as OK or Yes where the buttons offer a way out.
    /// </summary>
    internal static class AppDialog
    {
        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            return MessageBox.Show(owner, text ?? "", caption, buttons, image);
        }

        /// <summary>
        /// Without an owner, for messages shown before any window is up.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            return MessageBox.Show(text ?? "", caption, buttons, image);
        }
    }
}
