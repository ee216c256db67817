/*
 * Hosts the tool's pages in MainFrame and keeps the state they share in statics. rm supplies
 * localized strings for log and message text. productModels is read from ProductModels.json beside
 * the executable during type initialization, so a missing or malformed file surfaces as a
 * TypeInitializationException. productModelsCurrent stays null until assigned. The constructor
 * wires the protection and language events, applies the current language, then shows ConnectPage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Text.Json;
using System.Windows;
using WpfUsbDfu.Controls;
using WpfUsbDfu.Models;
using WpfUsbDfu.Resources;
using WpfUsbDfu.SubPage;
using WpfUsbDfu.Utils;
using WpfUsbDfu.ViewModels;

namespace WpfUsbDfu
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 当前语言的资源
        /// </summary>
        public static ResourceManager rm = new ResourceManager(typeof(EnglishText));

        /// <summary>
        /// 支持的芯片（ProductModels.json）
        /// </summary>
        public static List<ProductModel> productModels = JsonSerializer.Deserialize<List<ProductModel>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ProductModels.json")));

        /// <summary>
        /// 已连接的芯片
        /// </summary>
        public static ProductModel productModelsCurrent;

        public MainWindow()
        {
            InitializeComponent();
            // The lambdas look up rm when the event fires, not when they are subscribed, so log
            // lines follow whichever language is active at that moment.
            USBDeviceUtils.ProtectEvent += () => MainWindowViewModel.Logger.Info(rm.GetString("RDP"));
            USBDeviceUtils.UnProtectEvent += () => MainWindowViewModel.Logger.Info(rm.GetString("Info5"));
            // SetLanguage runs here once for startup and again on each language change; the
            // handler sits on a static event, so that event keeps this window referenced.
            LanguageSelectWindows.LanguageEvent += SetLanguage;
            SetLanguage();
            MainFrame.Navigate(new ConnectPage());
        }

        private void SetLanguage()
        {
            // Clearing first keeps exactly one language dictionary merged; any other dictionary
            // merged into this window's Resources would be removed as well.
            Resources.MergedDictionaries.Clear();
            ResourceDictionary languageDict = new ResourceDictionary();
            if (MainWindowViewModel.isEnglish)
            {
                languageDict.Source = new Uri("pack://application:,,,/Language/EnglishLanguage.xaml", UriKind.Absolute);
                // rm is replaced along with the XAML dictionary, so strings looked up in code and
                // strings in markup switch together; isEnglish starts true, so startup is English.
                rm = new ResourceManager(typeof(EnglishText));
            }
            else
            {
                languageDict.Source = new Uri("pack://application:,,,/Language/ChineseLanguage.xaml", UriKind.Absolute);
                rm = new ResourceManager(typeof(ChineseText));
            }
            Resources.MergedDictionaries.Add(languageDict);
        }

        // Each page reads the connection state in its constructor, so a new one is made each time.
        private void BtnConnectPage_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new ConnectPage());
        }

        private void BtnReadPage_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new ReadPage());
        }

        private void BtnErasePage_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new ErasePage());
        }

        private void BtnOptionBytesPage_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new OptionBytesPage());
        }

        private void BtnLanguage_Click(object sender, RoutedEventArgs e)
        {
            new LanguageSelectWindows { Owner = this }.ShowDialog();
        }
    }
}
