/*
 * Lets the user erase chosen flash sectors, or the whole device, on the connected device. The
 * sectors come from EraseVM.GetSectorData and are shown as check boxes whose text is a start and
 * an end address in hex, joined by '-'. The search box ticks the sector that holds a typed address
 * and marks it red. The erase buttons hand each ticked start address, or the whole device, to
 * USBDeviceUtils on a background thread while a spinner runs. Without a connection (zero Pointer
 * or null DeviceName), the constructor shows an error and stops. It then loads no sectors, sets no
 * DataContext and takes no language event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WpfUsbDfu.ViewModels;
using WpfUsbDfu.Utils;
using WpfUsbDfu.Models;
using System.Threading;

namespace WpfUsbDfu.SubPage
{
    /// <summary>
    /// ErasePage.xaml 的交互逻辑
    /// </summary>
    public partial class ErasePage : Page
    {
        /// <summary>
        /// Setting VM also makes it the DataContext, and Page_Loaded uses that DataContext to tell
        /// whether the constructor got past its connection check.
        /// </summary>
        public EraseVM VM { 
            get
            {
                return vM; 
            } 
            set
            {
                vM = value;
                DataContext = VM;
            }
        }
        /// <summary>
        /// Backing field of VM. InitData runs before the constructor replaces it, so the sector
        /// list comes from this first instance.
        /// </summary>
        public EraseVM vM = new EraseVM();

        public ErasePage()
        {
            InitializeComponent();
            // Called from the constructor on the UI thread, so the spinner is hidden before the
            // page first shows.
            Dispatcher.Invoke(() =>
            {
                LdErase.Visibility = Visibility.Hidden;
            });
            if (MainWindowViewModel.Pointer == IntPtr.Zero || MainWindowViewModel.DeviceName == null)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("DeviceError1"));
                return;
            }
            InitData();
            VM = new EraseVM();
            Controls.LanguageSelectWindows.LanguageEvent += SetLanguage;
            SetLanguage();
        }

        /// <summary>
        /// Same language switch as on the connect page, without any button text to update.
        /// </summary>
        private void SetLanguage()
        {
            Resources.MergedDictionaries.Clear();
            ResourceDictionary languageDict = new ResourceDictionary();
            if (MainWindowViewModel.isEnglish == true)
            {
                languageDict.Source = new Uri("pack://application:,,,/Language/EnglishLanguage.xaml", UriKind.Absolute);
                MainWindow.rm = new System.Resources.ResourceManager(typeof(Resources.EnglishText));
            }
            else
            {
                languageDict.Source = new Uri("pack://application:,,,/Language/ChineseLanguage.xaml", UriKind.Absolute);
                MainWindow.rm = new System.Resources.ResourceManager(typeof(Resources.ChineseText));
            }
            Resources.MergedDictionaries.Add(languageDict);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a connection the constructor set no DataContext and took no language event.
            if (DataContext == null)
            {
                return;
            }
            // Unloaded released the static language event: it is taken up again, and a language
            // chosen meanwhile is applied.
            Controls.LanguageSelectWindows.LanguageEvent -= SetLanguage;
            Controls.LanguageSelectWindows.LanguageEvent += SetLanguage;
            SetLanguage();
        }

        /// <summary>
        /// Releases the static language event, which would otherwise keep this page alive after
        /// it is navigated away from.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            Controls.LanguageSelectWindows.LanguageEvent -= SetLanguage;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void InitData()
        {
            List<CheckBoxModel> listModel = VM.GetSectorData();
            itemsControl.ItemsSource = listModel;
        }

        /// <summary>
        /// 全选按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            // Each box is flipped rather than set, so the button inverts the current selection.
            // Red marks left by a search go back to black.
            List<CheckBox> childObjects = ControlUtils.GetChildObjects<CheckBox>(itemsControl, "");
            foreach (CheckBox item in childObjects)
            {
                item.IsChecked = !item.IsChecked;
                item.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        /// <summary>
        /// 获取选中的扇区地址
        /// </summary>
        /// <param name="address"></param>
        private void GetAddress(List<string> address)
        {
            // Collects the text before the first '-' of each ticked box, which is the sector's
            // start address. Example: a box reading "A-B" adds "A".
            List<CheckBox> childObjects = ControlUtils.GetChildObjects<CheckBox>(itemsControl, "");
            for (int i = 0; i < childObjects.Count(); i++)
            {
                if (childObjects[i].IsChecked == true)
                {
                    string sectorAddress = childObjects[i].Content.ToString();

                    string[] strtemp = sectorAddress.Split('-');
                    address.Add(strtemp[0]);
                }
            }
        }

        private void btnErase_Click(object sender, RoutedEventArgs e)
        {
            LdErase.Visibility = Visibility.Visible;
            LdErase.IsRunning = true;
            List<string> address = new List<string>();
            // The addresses are read on the UI thread before the worker starts, since the check
            // boxes belong to the UI.
            GetAddress(address);
            new Thread(() =>
            {
                bool isSuccess = true;
                // Sectors are erased in list order, and the first failure ends the loop. With
                // nothing ticked, isSuccess stays true and success is reported.
                foreach (string addr in address)
                {
                    isSuccess = USBDeviceUtils.Erase(MainWindowViewModel.Pointer, addr);
                    //擦除失败，不进行后续操作
                    if (!isSuccess)
                    {
                        break;
                    }
                }
                Dispatcher.Invoke(() =>
                {
                    // The spinner stops and is hidden until the next erase shows and restarts it.
                    LdErase.IsRunning = false;
                    LdErase.Visibility = Visibility.Hidden;
                });
                // The result message is shown from the worker thread, after the spinner has been
                // stopped.
                if (isSuccess)
                {
                    MessageShows.MessageShowsInfo(MainWindow.rm.GetString("Info8"));
                }
                else
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("Error6"));
                }
            }).Start();
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            List<CheckBox> childObjects = ControlUtils.GetChildObjects<CheckBox>(itemsControl, "");
            int address = 0;
            string addressStr = searchTxt.Text;
            // The input must start with 0x or 0X and have at least one character after it.
            // Otherwise the box is reset to a default address and the search ends.
            if(!(addressStr.StartsWith("0x") || addressStr.StartsWith("0X")) ||addressStr.Length <= 2)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("AddressError5"));
                searchTxt.Text = "0x8000000";
                return;
            }
            try
            {
                // With base 16, Convert.ToInt32 accepts the 0x prefix. Non-hex characters or a
                // value too long for 32 bits throw and end up in the catch.
                address = Convert.ToInt32(addressStr, 16);
            }
            catch
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("AddressError4"));
                searchTxt.Text = "0x8000000";
                return;
            }

            bool isExist = false;
            foreach (CheckBox item in childObjects)
            {
                string sectorAddress = item.Content.ToString();
                string[] strtemp = sectorAddress.Split('-');
                if (strtemp.Count() < 1)
                {
                    return;
                }
                // Each sector's start and end are parsed from its text. The test below is
                // half-open: with start 0x0 and end 0x4000, address 0x3FFF matches and 0x4000 does
                // not.
                int start = Convert.ToInt32(strtemp[0], 16);
                int end = Convert.ToInt32(strtemp[1], 16);
                // Each matching sector is ticked and shown red. The others turn black but keep
                // whatever tick they had.
                if (address >= start && address < end)
                {
                    item.IsChecked = true;
                    item.Foreground = new SolidColorBrush(Colors.Red);
                    isExist = true;
                }
                else
                {
                    item.Foreground = new SolidColorBrush(Colors.Black);
                }
            }
            // Shown when no sector holds the address, with the typed text added to the message.
            if(!isExist)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error17")+ addressStr);
            }
        }

        private void searchTxt_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // The Enter key runs the same search, since the handler ignores its arguments.
                btnSearch_Click(null, null);
            }
        }

        /// <summary>
        /// Erases the whole device in one call, with the same spinner and messages as the sector
        /// erase.
        /// </summary>
        private void btnAllErase_Click(object sender, RoutedEventArgs e)
        {
            LdErase.Visibility = Visibility.Visible;
            LdErase.IsRunning = true;
            new Thread(() =>
            {
                bool result = USBDeviceUtils.EraseAll(MainWindowViewModel.Pointer);
                Dispatcher.Invoke(() =>
                {
                    LdErase.IsRunning = false;
                    LdErase.Visibility = Visibility.Hidden;
                });
                if (result)
                {
                    MessageShows.MessageShowsInfo(MainWindow.rm.GetString("Info8"));
                }
                else
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("Error6"));
                }
            }).Start();
        }
    }
}
