/*
 * Shows and edits the option bytes of an APM32F407 device over USB DFU. On load, and after each
 * write or recovery, InitView reads the device's option bytes and maps their bits onto the RDP and
 * level combo boxes, three user checkboxes and twelve WRP checkboxes. Editing is enabled only when
 * the RDP byte reads AA. GetOBUpdataBytes turns the controls back into a 16-byte sequence with
 * complement bytes, which BtnUpdata_Click writes on a background thread before reconnecting and
 * rereading. The oldProtectState field carries the RDP value from the last read into the write,
 * and the static language event stays subscribed only while the page is loaded.
 */
using Panuon.UI.Silver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WpfUsbDfu.Models;
using WpfUsbDfu.Resources;
using WpfUsbDfu.Utils;
using WpfUsbDfu.ViewModels;

namespace WpfUsbDfu.Controls
{
    /// <summary>
    /// OB407UserControl.xaml 的交互逻辑
    /// </summary>
    public partial class OB407UserControl : UserControl
    {
        /// <summary>
        /// Uppercase hex text of the RDP byte from the last successful read, empty until one
        /// happens; BtnUpdata_Click compares the chosen RDP tag against it.
        /// </summary>
        private string oldProtectState = string.Empty;

        public OB407UserControl()
        {
            InitializeComponent();
            AddControls();
            SetLanguage();
            // Page_Loaded removes this handler before adding it again, so this subscription and
            // the Loaded one leave a single handler attached.
            LanguageSelectWindows.LanguageEvent += SetLanguage;
        }

        /// <summary>
        /// Swaps the page's merged dictionary for the English or Chinese XAML and replaces the
        /// shared static MainWindow.rm, which every log and message string on this page is looked
        /// up from.
        /// </summary>
        private void SetLanguage()
        {
            // Clearing first keeps exactly one language dictionary merged, so repeated calls do
            // not stack dictionaries.
            this.Resources.MergedDictionaries.Clear();
            ResourceDictionary resource = new ResourceDictionary();

            if (MainWindowViewModel.isEnglish)
            {
                resource.Source = new Uri("pack://application:,,,/Language/EnglishLanguage.xaml", UriKind.Absolute);
                MainWindow.rm = new ResourceManager(typeof(EnglishText));
            }
            else
            {
                resource.Source = new Uri("pack://application:,,,/Language/ChineseLanguage.xaml", UriKind.Absolute);
                MainWindow.rm = new ResourceManager(typeof(ChineseText));
            }

            this.Resources.MergedDictionaries.Add(resource);
        }

        /// <summary>
        /// Fills the WRP list with twelve entries named WRP0 to WRP11, only when the device is
        /// APM32F407; otherwise ItemsSource stays unset and InitView returns before setting any WRP
        /// checkbox.
        /// </summary>
        private void AddControls()
        {
            List<CheckBoxModel> list = new List<CheckBoxModel>();
            if (MainWindowViewModel.DeviceName.Equals("APM32F407"))
            {
                for (int i = 0; i < 12; i++)
                {
                    CheckBoxModel checkBox = new CheckBoxModel() { txt = $"WRP{i}" };
                    list.Add(checkBox);
                }
                ChbnWRPControls.ItemsSource = list;
            }
        }

        /// <summary>
        /// Reads the option bytes and drives the whole page from them: byte 0 holds the user bits,
        /// byte 1 the RDP value, and bytes 8 and 9 the WRP bits. A null or empty read disables
        /// every control.
        /// </summary>
        private void InitView()
        {
            byte[] ob = USBDeviceUtils.OptionBytesRead(MainWindowViewModel.Pointer);

            if (ob == null || ob.Length < 1)
            {
                CmbRDP.IsEnabled = false;
                CmbLevel.IsEnabled = false;
                panel1.IsEnabled = false;
                panel2.IsEnabled = false;
                BtnRead.IsEnabled = false;
                BtnUpdata.IsEnabled = false;
                MainWindowViewModel.Logger.Error(MainWindow.rm.GetString("Error1"));
            }
            else
            {
                // Formatted as uppercase hex without padding, so 0xAA gives "AA" and 0x05 gives
                // "5"; each RDP item whose content contains that text is selected.
                string protectState = ob[1].ToString("X");
                oldProtectState = protectState;
                try
                {
                    foreach (var item in CmbRDP.Items)
                    {
                        string temp = ((ContentControl)item).Content.ToString();
                        if (temp.Contains(protectState))
                        {
                            ((ListBoxItem)item).IsSelected = true;
                        }
                    }

                    // Any RDP value other than AA locks all editing controls, including the read
                    // and write buttons, and logs the RDP message.
                    if (protectState != "AA")
                    {
                        panel1.IsEnabled = false;
                        panel2.IsEnabled = false;
                        BtnRead.IsEnabled = false;
                        BtnUpdata.IsEnabled = false;
                        CmbRDP.IsEnabled = false;
                        CmbLevel.IsEnabled = false;
                        MainWindowViewModel.Logger.Error(MainWindow.rm.GetString("RDP"));
                    }
                    else
                    {
                        panel1.IsEnabled = true;
                        panel2.IsEnabled = true;
                        BtnRead.IsEnabled = true;
                        BtnUpdata.IsEnabled = true;
                        CmbRDP.IsEnabled = true;
                        CmbLevel.IsEnabled = true;

                        // Padding to 8 digits and reversing makes index i equal bit i: for 0x37
                        // (00110111) the reversed string is 11101100, so bits 2 and 3 read "10"
                        // and the first level item is selected.
                        string userBits = Convert.ToString(ob[0], 2).PadLeft(8, '0');
                        userBits = ReverseStr(userBits);
                        string level = userBits[2].ToString() + userBits[3].ToString();
                        if (level.Equals("10"))
                        {
                            ((ListBoxItem)CmbLevel.Items[0]).IsSelected = true;
                        }
                        else if (level.Equals("01"))
                        {
                            ((ListBoxItem)CmbLevel.Items[1]).IsSelected = true;
                        }
                        else if (level.Equals("00"))
                        {
                            ((ListBoxItem)CmbLevel.Items[2]).IsSelected = true;
                        }
                        else if (level.Equals("11"))
                        {
                            ((ListBoxItem)CmbLevel.Items[3]).IsSelected = true;
                        }

                        // Bits 5, 6 and 7 drive the SW, Stop and STDBY checkboxes; with 0x37 only
                        // SW is checked.
                        ChbSW.IsChecked = userBits[5].ToString().Equals("1");
                        ChbStop.IsChecked = userBits[6].ToString().Equals("1");
                        ChbSTDBY.IsChecked = userBits[7].ToString().Equals("1");

                        List<CheckBox> checkBoxes = ControlUtils.GetChildObjects<CheckBox>(ChbnWRPControls, "");
                        string temp1 = Convert.ToString(ob[8], 2).PadLeft(8, '0');
                        temp1 = ReverseStr(temp1);

                        // Returns without touching WRP state unless exactly twelve WRP checkboxes
                        // exist.
                        if (checkBoxes.Count != 12)
                        {
                            return;
                        }
                        // All eight bits of byte 8 map to WRP0 to WRP7, then the low four bits of
                        // byte 9 map to WRP8 to WRP11.
                        for (int i = 0; i < temp1.Length; i++)
                        {
                            checkBoxes[i].IsChecked = temp1[i].ToString().Equals("1");
                        }
                        string temp2 = Convert.ToString(ob[9], 2).PadLeft(8, '0');
                        temp2 = ReverseStr(temp2);
                        for (int i = 0; i < 4; i++)
                        {
                            checkBoxes[i + 8].IsChecked = temp2[i].ToString().Equals("1");
                        }
                    }
                }
                catch
                {
                    // Any exception while mapping, such as a read shorter than ten bytes, ends
                    // here; Error1 is logged only when the RDP state was AA.
                    if (protectState == "AA")
                    {
                        MainWindowViewModel.Logger.Error(MainWindow.rm.GetString("Error1"));
                    }
                }
            }
        }

        // 加载页面时执行
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Unloaded released the static language event: it is taken up again, and a language
            // chosen meanwhile is applied.
            LanguageSelectWindows.LanguageEvent -= SetLanguage;
            LanguageSelectWindows.LanguageEvent += SetLanguage;
            SetLanguage();
            // With no open device handle nothing is read and the controls keep their current
            // state.
            if (MainWindowViewModel.Pointer == IntPtr.Zero)
            {
            }
            else
            {
                if (!MainWindowViewModel.DeviceName.Equals("APM32F407")) return;
                InitView();
            }
        }

        /// <summary>
        /// Releases the static language event, which would otherwise keep this control alive after
        /// it is navigated away from.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            LanguageSelectWindows.LanguageEvent -= SetLanguage;
        }

        private void BtnRead_Click(object sender, RoutedEventArgs e)
        {
            // Info1 is logged after the reread whatever its outcome.
            InitView();
            MainWindowViewModel.Logger.Info(MainWindow.rm.GetString("Info1"));
        }

        /// <summary>
        /// 设置位取反
        /// </summary>
        /// <param name="bit"></param>
        /// <returns></returns>
        private char BitInverted(char bit)
        {
            // Works on one binary digit character; anything other than '1' becomes '1'.
            return bit == '1' ? '0' : '1';
        }

        /// <summary>
        /// 写入OB参数
        /// </summary>
        private void BtnUpdata_Click(object sender, RoutedEventArgs e)
        {
            // The bytes and the RDP tag are gathered here on the UI thread, because the worker
            // thread below cannot read WPF controls.
            LdCustom.IsRunning = true;
            List<byte> bytes = GetOBUpdataBytes();

            if (bytes == null)
            {
                LdCustom.IsRunning = false;
            }
            else
            {
                string state = (CmbRDP.SelectedValue as ContentControl).Tag.ToString();
                new Thread(() =>
                {
                    bool result = true;
                    // The last argument to OptionBytesUpdate is true only when the selected RDP
                    // tag does not contain the RDP value last read.
                    if (state.Contains(oldProtectState))
                    {
                        result = USBDeviceUtils.OptionBytesUpdate(MainWindowViewModel.Pointer, bytes.ToArray(), false);
                    }
                    else
                    {
                        result = USBDeviceUtils.OptionBytesUpdate(MainWindowViewModel.Pointer, bytes.ToArray(), true);
                    }
                    // Reconnect runs on the worker thread; the reread goes through
                    // Dispatcher.Invoke because InitView touches controls, and the result message
                    // appears only after that returns.
                    USBDeviceUtils.ReconnectDevice();
                    Dispatcher.Invoke(() =>
                    {
                        LdCustom.IsRunning = false;
                        InitView();
                    });

                    if (result)
                    {
                        MessageShows.MessageShowsInfo(MainWindow.rm.GetString("Info2"));
                    }
                    else
                    {
                        MessageShows.MessageShowsError(MainWindow.rm.GetString("Error12"));
                    }
                }).Start();
            }
        }

        /// <summary>
        /// 获取将要写入的字节序列
        /// </summary>
        private List<byte> GetOBUpdataBytes()
        {
            // Builds 16 bytes: the user byte, the RDP byte and their bitwise complements, that
            // group of four repeated, then two WRP bytes, their complements, and that group
            // repeated. Any exception, such as no selection or fewer than twelve WRP checkboxes,
            // shows Error2 and returns null.
            List<byte> ob = new List<byte>();

            try
            {
                // Write Option Bytes
                // 写入Nop=2，nRST_SLEEP和nRST_SYTAND复位和睡眠使能
                string userBits = string.Empty;
                // Characters are appended from bit 0 upward and reversed before parsing: bits 0, 1
                // and 4 are always 1, bits 2 and 3 come from the level tag, and bits 5 to 7 come
                // from SW, Stop and STDBY.
                userBits += "1";
                userBits += "1";
                userBits += (CmbLevel.SelectedValue as ContentControl).Tag == null ? "00" : (CmbLevel.SelectedValue as ContentControl).Tag.ToString();
                userBits += "1";
                userBits += ChbSW.IsChecked.Value ? "1" : "0";
                userBits += ChbStop.IsChecked.Value ? "1" : "0";
                userBits += ChbSTDBY.IsChecked.Value ? "1" : "0";
                // Example: level tag "10" with only SW checked gives 11101100, reversed to
                // 00110111 = 0x37, which is the inverse of InitView's decoding.
                userBits = ReverseStr(userBits);

                byte ob0 = Convert.ToByte(userBits, 2);
                ob.Add(ob0);

                // 写入读写保护
                string rdp = (CmbRDP.SelectedValue as ContentControl).Tag == null ? "AA" : (CmbRDP.SelectedValue as ContentControl).Tag.ToString();
                // The RDP tag is parsed as hex, defaulting to AA when the selected item has no
                // tag.
                byte ob1 = Convert.ToByte(rdp, 16);
                ob.Add(ob1);

                // 写入Option Byte1
                string ob0NR = Convert.ToString(ob0, 2).PadLeft(8, '0');
                // ob2 is the bitwise complement of ob0, taken digit by digit; for 0x37 it is 0xC8.
                string ob0NRR = string.Empty;
                foreach (var item in ob0NR)
                {
                    ob0NRR += BitInverted(item).ToString();
                }
                byte ob2 = Convert.ToByte(ob0NRR, 2);
                ob.Add(ob2);

                // 写入Option Byte3
                string ob1NR = Convert.ToString(ob1, 2).PadLeft(8, '0');
                // ob3 likewise complements ob1, so AA gives 0x55.
                string ob1NRR = string.Empty;
                foreach (var item in ob1NR)
                {
                    ob1NRR += BitInverted(item).ToString();
                }
                byte ob3 = Convert.ToByte(ob1NRR, 2);
                ob.Add(ob3);

                // The four-byte group is appended a second time.
                ob.Add(ob0);
                ob.Add(ob1);
                ob.Add(ob2);
                ob.Add(ob3);

                // 写入WPR控制选项
                List<CheckBox> checkBoxes = ControlUtils.GetChildObjects<CheckBox>(ChbnWRPControls, "");
                // After the reverse, checkbox i becomes bit i of ob4, mirroring InitView's read of
                // byte 8.
                string wrp0 = string.Empty;
                for (int i = 0; i < 8; i++)
                {
                    wrp0 += checkBoxes[i].IsChecked.Value ? "1" : "0";
                }
                wrp0 = ReverseStr(wrp0);
                byte ob4 = Convert.ToByte(wrp0, 2);
                ob.Add(ob4);

                string wrp1 = string.Empty;
                for (int i = 8; i < 12; i++)
                {
                    wrp1 += checkBoxes[i].IsChecked.Value ? "1" : "0";
                }
                // WRP8 to WRP11 fill bits 0 to 3 of ob5 and bits 4 to 7 are forced to 1; with only
                // WRP9 checked, 01001111 reverses to 11110010 = 0xF2, and its complement ob7 is
                // 0x0D.
                wrp1 += "1";
                wrp1 += "1";
                wrp1 += "1";
                wrp1 += "1";
                wrp1 = ReverseStr(wrp1);
                byte ob5 = Convert.ToByte(wrp1, 2);
                ob.Add(ob5);

                // 写入WRP反转寄存器
                string wrpD0 = Convert.ToString(ob4, 2).PadLeft(8, '0');
                string wrpDD0 = string.Empty;
                foreach (var item in wrpD0)
                {
                    wrpDD0 += BitInverted(item).ToString();
                }
                byte ob6 = Convert.ToByte(wrpDD0, 2);
                ob.Add(ob6);

                string wrpD1 = Convert.ToString(ob5, 2).PadLeft(8, '0');
                string wrpDD1 = string.Empty;
                foreach (var item in wrpD1)
                {
                    wrpDD1 += BitInverted(item).ToString();
                }
                byte ob7 = Convert.ToByte(wrpDD1, 2);
                ob.Add(ob7);

                // The WRP group of four is likewise repeated, giving 16 bytes in total.
                ob.Add(ob4);
                ob.Add(ob5);
                ob.Add(ob6);
                ob.Add(ob7);
            }
            catch
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error2"));
                ob = null;
            }
            return ob;
        }

        /// <summary>
        /// Reverses character order, converting between bit-0-first strings and the
        /// most-significant-first form that Convert produces and parses.
        /// </summary>
        private string ReverseStr(string s)
        {
            char[] temp = s.ToArray();
            Array.Reverse(temp);
            return new string(temp);
        }

        /// <summary>
        /// 恢复选项字节
        /// </summary>
        private void BtnRecovery_Click(object sender, RoutedEventArgs e)
        {
            // Sends a single fixed byte through DfuDnload on a worker thread, with the last
            // argument following USBDeviceUtils.Protect, then reconnects and rereads.
            LdCustom.IsRunning = true;
            new Thread(() =>
            {
                byte[] data = new byte[] { 0x92 };
                bool result = true;
                if (USBDeviceUtils.Protect)
                {
                    result = USBDeviceUtils.DfuDnload(string.Empty, data, true, 0, true);
                }
                else
                {
                    result = USBDeviceUtils.DfuDnload(string.Empty, data, true, 0, false);
                }

                Dispatcher.Invoke(() =>
                {
                    // Unlike the update path, reconnect here runs inside Dispatcher.Invoke, so it
                    // occupies the UI thread before InitView rereads.
                    USBDeviceUtils.ReconnectDevice();
                    InitView();
                    LdCustom.IsRunning = false;
                });

                // Success only logs Info3, while failure shows an error message.
                if (result)
                {
                    MainWindowViewModel.Logger.Info(MainWindow.rm.GetString("Info3"));
                }
                else
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("Error3"));
                }

            }).Start();
        }
    }
}
