/*
 * Shows a modal MessageBox with an OK button, fixing the caption and icon for each level
 * (information, warning, error); each call returns only after the user closes the box.
 */
using System.Windows;

namespace WpfUsbDfu.Utils
{
    /// <summary>
    /// 消息框，工作线程也可调用
    /// </summary>
    public static class MessageShows
    {
        public static void MessageShowsInfo(string text)
        {
            MessageBox.Show(text, "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void MessageShowsWarn(string text)
        {
            MessageBox.Show(text, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void MessageShowsError(string text)
        {
            MessageBox.Show(text, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
