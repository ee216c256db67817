/*
 * A window for choosing between Chinese and English: each button sets the static
 * MainWindowViewModel.isEnglish flag, raises the static LanguageEvent for subscribers, then
 * closes.
 */
using System.Windows;
using WpfUsbDfu.ViewModels;

namespace WpfUsbDfu.Controls {
    /// <summary>
    /// LanguageSelectWindows.xaml 的交互逻辑
    /// </summary>
    public partial class LanguageSelectWindows : Window {
        public delegate void Handle();

        public static event Handle LanguageEvent;

        public LanguageSelectWindows() {
            InitializeComponent();
        }

        private void btnChinese_Click (object sender, RoutedEventArgs e) {
            // The flag is set before the event fires, so handlers read the new choice.
            MainWindowViewModel.isEnglish = false;
            LanguageSelectWindows.LanguageEvent();
            this.Close();
        }

        private void btnEnglish_Click (object sender, RoutedEventArgs e) {
            MainWindowViewModel.isEnglish = true;
            LanguageSelectWindows.LanguageEvent();
            this.Close();
        }
    }
}
