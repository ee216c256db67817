/*
 * Lets the user pick a USB device from a combo box, connect to it by storing its handle in the
 * static MainWindowViewModel, and disconnect again. The combo box is filled from
 * MainWindowViewModel.Devices. Choosing an item sets deviceViewModel.Device, and BtnConnect_Click
 * reads that device. A zero MainWindowViewModel.Pointer means no connection, and the button
 * colours, texts and enabled states follow from it. Connecting checks read protection, may send a
 * download to the device, and picks the matching product model. Disconnecting resets the shared
 * state and the button looks, whether it comes from the button or from
 * USBDeviceUtils.LoseDeviceEvent. Only the button path raises DisConnectEvent.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfUsbDfu.Utils;
using WpfUsbDfu.ViewModels;
using WpfUsbDfu.Models;

namespace WpfUsbDfu.SubPage
{
    /// <summary>
    /// ConnectPage.xaml 的交互逻辑
    /// </summary>
    public partial class ConnectPage : Page
    {
        /// <summary>
        /// Getter and setter both use deviceViewModel, so VM and the field are one object. Setting
        /// it also makes it the DataContext, so bindings follow a replaced model.
        /// </summary>
        public DeviceViewModel VM { 
            get 
            {
                return deviceViewModel; 
            } 
            set
            {
                deviceViewModel = value;
                DataContext = VM;
            }
        }

        /// <summary>
        /// 断开链接委托
        /// </summary>
        public delegate void DisConnectHandle();
        /// <summary>
        /// Raised only when the user disconnects with the button, after the shared state has been
        /// reset. A device loss through LoseDevice does not raise it.
        /// </summary>
        public event DisConnectHandle DisConnectEvent;

        /// <summary>
        /// This initial instance is replaced by the constructor through VM. The click handlers read
        /// the field and get the same object that VM returns.
        /// </summary>
        public DeviceViewModel deviceViewModel = new DeviceViewModel();

        public ConnectPage()
        {
            InitializeComponent();
            VM = new DeviceViewModel();
            // This event is static and kept, so it keeps this page referenced. Each new ConnectPage
            // adds one more handler. The language event below is released while unloaded.
            USBDeviceUtils.LoseDeviceEvent += LoseDevice;
            // Devices is static and shared. A list already found by an earlier page instance is
            // kept instead of searching again.
            if (MainWindowViewModel.Devices == null || MainWindowViewModel.Devices.Count <= 0)
            {
                MainWindowViewModel.Devices = VM.GetDevices();
            }

            Controls.LanguageSelectWindows.LanguageEvent += SetLanguage;
            // Applied at once, so the connect button has text before the page first loads.
            SetLanguage();
        }

        /// <summary>
        /// Handler for USBDeviceUtils.LoseDeviceEvent. It returns the page to the disconnected look
        /// and empties the combo box. MainWindowViewModel.Devices is left as it is, so the items
        /// come back on the next load or search.
        /// </summary>
        private void LoseDevice()
        {
            DisConnectDevice();
            CmbPort.Items.Clear();
        }

        /// <summary>
        /// Replaces every merged dictionary with the one for the chosen language. It also swaps
        /// MainWindow.rm, which all GetString calls in these pages read. The connect button text is
        /// then reset to match the current connection.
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
            // A non-zero Pointer means a device is connected, so the button offers to disconnect.
            if (MainWindowViewModel.Pointer != IntPtr.Zero)
            {
                BtnConnect.Background = Brushes.Gray;
                BtnConnect.Content = MainWindow.rm.GetString("Disconnect");
            }
            else
            {
                BtnConnect.Content = MainWindow.rm.GetString("Connect");
            }
        }

        /// <summary>
        /// 断开设备连接
        /// </summary>
        private void DisConnectDevice()
        {
            // Restores the colour the buttons have while enabled, undoing the gray set when
            // connecting.
            BtnConnect.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#16a085"));
            BtnSearch.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#16a085"));
            BtnConnect.Content = MainWindow.rm.GetString("Connect");
            CmbPort.IsEnabled = true;
            // A zero Pointer is what ErasePage and OptionBytesPage test before they do any work.
            MainWindowViewModel.Pointer = IntPtr.Zero;
            MainWindowViewModel.DeviceString = string.Empty;
            //搜索按钮可用
            BtnSearch.IsEnabled = true;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Unloaded released the static language event: it is taken up again, and a language
            // chosen meanwhile is applied.
            Controls.LanguageSelectWindows.LanguageEvent -= SetLanguage;
            Controls.LanguageSelectWindows.LanguageEvent += SetLanguage;
            SetLanguage();

            // Gives a page that loads while a device is still connected the connected look: gray
            // and disabled search and port list, and a disconnect button.
            if (MainWindowViewModel.Pointer != IntPtr.Zero)
            {
                BtnConnect.Background = Brushes.Gray;
                BtnConnect.Content = MainWindow.rm.GetString("Disconnect");
                CmbPort.IsEnabled = false;
                //搜索按钮不可用
                BtnSearch.IsEnabled = false;
                BtnSearch.Background = Brushes.Gray;
            }
            AddDeviceToCmb();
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
        /// Adds each device from MainWindowViewModel.Devices whose text is not already an item,
        /// then selects the connected device or else the first item. The second pass treats item i
        /// as Devices[i], which holds when the combo box was filled from Devices in order. Example:
        /// three devices, three items, Pointer equal to Devices[1].Point: item 1 is selected and
        /// tag is set, so item 0 is not forced. With Pointer zero, item 0 is selected.
        /// </summary>
        private void AddDeviceToCmb()
        {
            bool tag = false;
            for (int i = 0; i < MainWindowViewModel.Devices.Count; i++)
            {
                bool isExist = false;
                foreach (ComboBoxItem item in CmbPort.Items)
                {
                    // Matching is by displayed text, so devices with the same Content give only
                    // one item.
                    if (MainWindowViewModel.Devices[i].Content.ToString() == item.Content.ToString())
                    {
                        isExist = true;
                    }
                }
                if (!isExist)
                {
                    ComboBoxItem box = new ComboBoxItem();
                    box.Content = MainWindowViewModel.Devices[i].Content;
                    CmbPort.Items.Add(box);
                }
            }
            for (int i = 0; i < CmbPort.Items.Count; i++)
            {
                // Stops once the combo box holds more items than Devices, because those indexes
                // have no device. The return also skips the default selection below.
                if (MainWindowViewModel.Devices.Count - 1 < i)
                {
                    return;
                }
                if (MainWindowViewModel.Pointer != IntPtr.Zero &&
                    MainWindowViewModel.Devices[i].Point == MainWindowViewModel.Pointer)
                {
                    ((ComboBoxItem)CmbPort.Items[i]).IsSelected = true;
                    tag = true;
                }
            }
            // Runs when no item matched the connected handle, including when nothing is connected.
            if (!tag && CmbPort.Items.Count > 0)
            {
                ((ComboBoxItem)CmbPort.Items[0]).IsSelected = true;
            }
        }

        /// <summary>
        /// Connects when Pointer is zero and disconnects otherwise.
        /// </summary>
        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // This check comes before both branches, so even disconnecting needs a selected device
            // with a non-zero handle.
            if (deviceViewModel.Device == null || deviceViewModel.Device.Point == IntPtr.Zero)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("DeviceError1"));
                return;
            }

            if(MainWindowViewModel.Pointer == IntPtr.Zero)
            {
                // Cleared before CheckReadProtect, so the Protect test below reflects this check
                // and not an earlier device.
                USBDeviceUtils.Protect = false;
                //链接设备
                MainWindowViewModel.Pointer = deviceViewModel.Device.Point;
                MainWindowViewModel.DeviceName = deviceViewModel.Device.Type;
                MainWindowViewModel.DeviceString = deviceViewModel.Device.DeviceString;

                //判断设备是否有读保护
                USBDeviceUtils.CheckReadProtect();
                //进行状态判断
                if(USBDeviceUtils.NoDevice)
                {
                    // Undoes the connection stored above so the page stays disconnected. The
                    // failure is only logged, with no message box.
                    MainWindowViewModel.Pointer = IntPtr.Zero;
                    MainWindowViewModel.DeviceName = string.Empty;
                    MainWindowViewModel.DeviceString = string.Empty;
                    MainWindowViewModel.Logger.Error(MainWindow.rm.GetString("DeviceError1"));
                    return;
                }


                if (USBDeviceUtils.Protect)
                {
                    // On Yes, the one-byte buffer is sent with DfuDnload, the outcome is logged,
                    // and the device is reconnected whether or not the send succeeded. On No, the
                    // connection goes ahead with nothing sent.
                    MessageBoxResult result = MessageBox.Show(MainWindow.rm.GetString("Warn2"), MainWindow.rm.GetString("Warn3"),
                        MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        byte[] outBuf = new byte[1] { 0x92 };
                        bool resultB = true;
                        if (USBDeviceUtils.Protect)
                        {
                            resultB = USBDeviceUtils.DfuDnload(string.Empty, outBuf, true, 0, true);
                        }
                        else
                        {
                            resultB = USBDeviceUtils.DfuDnload(string.Empty, outBuf, true, 0, false);
                        }
                        if (resultB)
                        {
                            MainWindowViewModel.Logger.Info(MainWindow.rm.GetString("Info3"));
                        }
                        else
                        {
                            MainWindowViewModel.Logger.Error(MainWindow.rm.GetString("Error3"));
                        }
                        USBDeviceUtils.ReconnectDevice();
                    }
                }
                // The last product model whose Type equals the device name becomes current. With
                // no match, productModelsCurrent keeps its earlier value.
                foreach (ProductModel item in MainWindow.productModels)
                {
                    if (item.Type == MainWindowViewModel.DeviceName)
                    {
                        MainWindow.productModelsCurrent = item;
                    }
                }
                //连接成功
                BtnConnect.Background = Brushes.Gray;
                BtnConnect.Content = MainWindow.rm.GetString("Disconnect");
                CmbPort.IsEnabled = false;
                //搜索按钮不可用
                BtnSearch.IsEnabled = false;
                BtnSearch.Background = Brushes.Gray;
                MainWindowViewModel.Logger.Info(MainWindow.rm.GetString("ConnectOK"));
            }
            else
            {
                // The shared state is reset before DisConnectEvent is raised, so its handlers
                // already see no device.
                DisConnectDevice();
                MainWindowViewModel.Logger.Info(MainWindow.rm.GetString("DisconnectOK"));
                if (DisConnectEvent != null)
                {
                    DisConnectEvent();
                }
            }
        }

        /// <summary>
        /// Closes the handle of each device found earlier, clears the shared list, searches again,
        /// and refills the combo box from the new list.
        /// </summary>
        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            //搜索之前先释放之前的搜索到的设备
            foreach (Device item in MainWindowViewModel.Devices)
            {
                DataInteraction.USBDevice_Close(item.Point);
                CmbPort.Items.Clear();

            }
            MainWindowViewModel.Devices.Clear();
            MainWindowViewModel.Devices = VM.GetDevices();
            AddDeviceToCmb();
            MainWindowViewModel.Logger.Info(MainWindow.rm.GetString("Search"));
        }

        /// <summary>
        /// Maps the chosen item back to a device by comparing its text with each device's Content.
        /// With no selection, as after the items are cleared, deviceViewModel.Device is left
        /// unchanged.
        /// </summary>
        private void CmbPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (Device item in MainWindowViewModel.Devices)
            {
                if (((ComboBox)sender).SelectedValue == null)
                {
                    return;
                }
                if (item.Content == ((ComboBoxItem)((ComboBox)sender).SelectedValue).Content.ToString())
                {
                    deviceViewModel.Device = item;
                }
            }
        }
    }
}
