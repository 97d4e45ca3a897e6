using System.Windows;

namespace TalneRo
{
    /// <summary>
    /// The launcher's message box: shown over the main window, on the UI thread, returning the
    /// button the user chose.
    /// </summary>
    public static class CustomMessageBox
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                Window owner = Application.Current.MainWindow;
                return owner != null && owner.IsVisible
                    ? MessageBox.Show(owner, text, caption, button, icon)
                    : MessageBox.Show(text, caption, button, icon);
            });
        }
    }
}
