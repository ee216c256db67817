/*
 * Shows and edits the sixteen option bytes of an APM32F072 device reached through the USB DFU
 * helpers, which read and write them. On load, and on the Read button, InitView reads the bytes.
 * It selects the read-protection entry, fills the user-setting and data controls and ticks the 32
 * write-protection checkboxes. Writing runs the other way: GetOBUpdataBytes packs the UI state
 * into value/complement byte pairs, and a worker thread writes them, reconnects the device and
 * re-reads through the Dispatcher. The field oldProtectState carries the last read protection byte
 * from InitView to the write thread. The static language event is taken up on Loaded and released
 * on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// OB072UserControl.xaml 的交互逻辑
    /// </summary>
    public partial class OB072UserControl : UserControl
    {
        /// <summary>
        /// Hex text of option byte 0 from the last successful read, for example "AA". It stays
        /// empty until a read succeeds, and an empty value makes the Contains test in
        /// BtnUpdata_Click pass.
        /// </summary>
        private string oldProtectState = string.Empty;
        public OB072UserControl()
        {
            InitializeComponent();
            // The checkboxes must exist before any read, because InitView and GetOBUpdataBytes
            // index them from 0 to 31.
            this.AddControls();
            this.SetLanguage();
            // This is a static event, so the handler is invoked on each language change while the
            // control is loaded.
            LanguageSelectWindows.LanguageEvent += SetLanguage;
        }

        // 设置语言
        private void SetLanguage()
        {
            // Clearing first keeps exactly one language dictionary merged, so repeated language
            // changes do not stack dictionaries.
            this.Resources.MergedDictionaries.Clear();
            ResourceDictionary resource = new ResourceDictionary();
            if (MainWindowViewModel.isEnglish)
            {
                resource.Source = new Uri("pack://application:,,,/Language/EnglishLanguage.xaml", UriKind.RelativeOrAbsolute);
                // MainWindow.rm is shared, and every GetString call in this control reads messages
                // from the manager chosen here.
                MainWindow.rm = new System.Resources.ResourceManager(typeof(EnglishText));
            }
            else
            {
                resource.Source = new Uri("pack://application:,,,/Language/ChineseLanguage.xaml", UriKind.RelativeOrAbsolute);
                MainWindow.rm = new System.Resources.ResourceManager(typeof(ChineseText));
            }
            this.Resources.MergedDictionaries.Add(resource);
        }
        /// <summary>
        /// 添加WRP复选框
        /// </summary>
        private void AddControls()
        {
            List<CheckBoxModel> wrps = new List<CheckBoxModel>();
            // Only this device name gets the 32 items. For any other device ItemsSource stays
            // unset, no checkboxes exist, and InitView stops at its count check.
            if (MainWindowViewModel.DeviceName.Equals("APM32F072"))
            {
                for (int i = 0; i < 32; i++)
                {
                    CheckBoxModel checkBoxModel = new CheckBoxModel { txt = "WRP" + i };
                    wrps.Add(checkBoxModel);
                }
                this.ChbnWRPControls.ItemsSource = wrps;
            }
        }
        // 初始化OB
        private void InitView()
        {
            // A null or empty result disables every editing control, so Read and Update cannot be
            // used until a later load reads successfully.
            byte[] bytes = USBDeviceUtils.OptionBytesRead(MainWindowViewModel.Pointer);
            string protectState = string.Empty;
            if (bytes == null || bytes.Length < 1)
            {
                this.TxtData0.IsEnabled = false;
                this.TxtData1.IsEnabled = false;
                this.panel1.IsEnabled = false;
                this.panel2.IsEnabled = false;
                this.BtnRead.IsEnabled = false;
                this.BtnUpdata.IsEnabled = false;
                MainWindowViewModel.Logger.Error(MainWindow.rm.GetString("Error1"));
                return;
            }
            else
            {
                // The "X" format has no padding, so 0xAA gives "AA" and 0x05 gives "5"; the combo
                // box is matched against this text.
                protectState = bytes[0].ToString("X");
                oldProtectState = protectState;
            }

            try
            {
                // Any item whose displayed content contains the hex text is marked selected.
                foreach (var item in this.CmbRDP.Items)
                {
                    string cmbvalue = ((ContentControl)item).Content.ToString();
                    if (cmbvalue.Contains(protectState))
                    {
                        ((ListBoxItem)item).IsSelected = true;
                    }
                }

                // Only a protection byte of 0xAA leaves the controls enabled. Any other value
                // disables them and logs the RDP message, so the remaining bytes are not shown.
                if (!protectState.Equals("AA"))
                {
                    this.TxtData0.IsEnabled = false;
                    this.TxtData1.IsEnabled = false;
                    this.panel1.IsEnabled = false;
                    this.panel2.IsEnabled = false;
                    this.BtnRead.IsEnabled = false;
                    this.BtnUpdata.IsEnabled = false;
                    MainWindowViewModel.Logger.Error(MainWindow.rm.GetString("RDP"));
                    return;
                }
                else
                {
                    this.panel1.IsEnabled = true;
                    this.panel2.IsEnabled = true;
                    this.BtnRead.IsEnabled = true;
                    this.BtnUpdata.IsEnabled = true;
                    this.TxtData0.IsEnabled = true;
                    this.TxtData1.IsEnabled = true;
                }

                // Convert.ToString gives the most significant bit first, and reversing makes index
                // i equal bit i. For example 0x05 gives "00000101", then "10100000", which ticks
                // SW (bit 0) and STDBY (bit 2). Bits 3 and 7 are not shown.
                string formattedBinary = Convert.ToString(bytes[2], 2).PadLeft(8, '0');//二进制
                formattedBinary = ReverseStr(formattedBinary);
                this.ChbSW.IsChecked = formattedBinary[0].ToString().Equals("1");
                this.ChbStop.IsChecked = formattedBinary[1].ToString().Equals("1");
                this.ChbSTDBY.IsChecked = formattedBinary[2].ToString().Equals("1");
                this.ChbBoot.IsChecked = formattedBinary[4].ToString().Equals("1");
                this.ChbVDDA.IsChecked = formattedBinary[5].ToString().Equals("1");
                this.ChbRAM.IsChecked = formattedBinary[6].ToString().Equals("1");
                // Only the value bytes 4 and 6 are shown; their complements at 5 and 7 are ignored
                // on read. Setting Text fires the TextChanged validators, and a short form such as
                // "0x5" passes them.
                this.TxtData0.Text = "0x" + bytes[4].ToString("X");
                this.TxtData1.Text = "0x" + bytes[6].ToString("X");

                List<CheckBox> checkBoxes = ControlUtils.GetChildObjects<CheckBox>(this.ChbnWRPControls, string.Empty);

                //WRP1_0
                string wrp_0 = Convert.ToString(bytes[8], 2).PadLeft(8, '0');//二进制
                wrp_0 = ReverseStr(wrp_0);
                // Without exactly 32 checkboxes the indexing below would go out of range, so the
                // write-protection display is skipped.
                if (checkBoxes.Count != 32)
                {
                    return;
                }

                for (int i = 0; i < wrp_0.Length; i++)
                {
                    checkBoxes[i].IsChecked = wrp_0[i].ToString().Equals("1");
                }

                //WRP9_8
                string wrp_1 = Convert.ToString(bytes[10], 2).PadLeft(8, '0');//二进制
                wrp_1 = ReverseStr(wrp_1);
                // Byte 8 + 2k fills checkboxes 8k to 8k+7, so bit j of byte 10 ticks checkbox 8 +
                // j. The odd complement bytes are not read.
                for (int i = 0; i < wrp_1.Length; i++)
                {
                    checkBoxes[i + 8].IsChecked = wrp_1[i].ToString().Equals("1");
                }

                //WRP17_16
                string wrp_2 = Convert.ToString(bytes[12], 2).PadLeft(8, '0');//二进制
                wrp_2 = ReverseStr(wrp_2);
                for (int i = 0; i < wrp_2.Length; i++)
                {
                    checkBoxes[i + 16].IsChecked = wrp_2[i].ToString().Equals("1");
                }

                //WRP25_24
                string wrp_3 = Convert.ToString(bytes[14], 2).PadLeft(8, '0');//二进制
                wrp_3 = ReverseStr(wrp_3);
                for (int i = 0; i < wrp_3.Length; i++)
                {
                    checkBoxes[i + 24].IsChecked = wrp_3[i].ToString().Equals("1");
                }
            }
            catch
            {
                // A returned array shorter than 15 bytes ends up here. The error is logged only
                // when the protection state had allowed editing.
                if (protectState == "AA")
                {
                    MainWindowViewModel.Logger.Error(MainWindow.rm.GetString("Error1"));
                }
            }
        }
        // 初始化
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Unloaded released the static language event: it is taken up again, and a language
            // chosen meanwhile is applied.
            LanguageSelectWindows.LanguageEvent -= SetLanguage;
            LanguageSelectWindows.LanguageEvent += SetLanguage;
            SetLanguage();
            // With no device handle or a different device, the controls keep whatever state they
            // already had.
            if (MainWindowViewModel.Pointer == IntPtr.Zero)
            {
                return;
            }

            if (!MainWindowViewModel.DeviceName.Equals("APM32F072"))
            {
                return;
            }
            InitView();
        }

        /// <summary>
        /// Releases the static language event, which would otherwise keep this control alive after
        /// it is navigated away from.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            LanguageSelectWindows.LanguageEvent -= SetLanguage;
        }
        // OB读取
        private void BtnRead_Click(object sender, RoutedEventArgs e)
        {
            InitView();
            // This is logged after InitView returns, including when InitView disabled the controls
            // and logged an error.
            MainWindowViewModel.Logger.Info(MainWindow.rm.GetString("Info1"));
        }
        // 比特反转
        private char BitInverted(char bit)
        {
            // Any character other than '1' becomes '1', so only well-formed binary strings give a
            // true complement.
            return bit == '1' ? '0' : '1';
        }
        // OB升级
        private void BtnUpdata_Click(object sender, RoutedEventArgs e)
        {
            this.LdCustom.IsRunning = true;
            // A null result means the UI values could not be packed; GetOBUpdataBytes has already
            // shown the error, so only the spinner is reset.
            List<byte> bs = this.GetOBUpdataBytes();
            if (bs == null)
            {
                this.LdCustom.IsRunning = false;
                return;
            }
            // Read on the UI thread before the worker starts, because the worker thread cannot
            // touch WPF controls.
            var newState = ((ContentControl)this.CmbRDP.SelectedValue).Tag.ToString();
            new Thread(delegate ()
             {
                 bool ok = true;
                 // The last argument is false when the selected protection tag contains the
                 // protection byte from the last read, and true when the selection changes it.
                 if (newState.Contains(oldProtectState))
                 {
                     ok = USBDeviceUtils.OptionBytesUpdate(MainWindowViewModel.Pointer, bs.ToArray(), false);
                 }
                 else
                 {
                     ok = USBDeviceUtils.OptionBytesUpdate(MainWindowViewModel.Pointer, bs.ToArray(), true);
                 }
                 USBDeviceUtils.ReconnectDevice();
                 // Invoke is synchronous, so the re-read and the spinner reset finish before the
                 // result message is shown from the worker thread.
                 this.Dispatcher.Invoke(() =>
                 {
                     this.LdCustom.IsRunning = false;
                     InitView();
                 });
                 if (ok)
                 {
                     MessageShows.MessageShowsInfo(MainWindow.rm.GetString("Info2"));
                 }
                 else
                 {
                     MessageShows.MessageShowsError(MainWindow.rm.GetString("Error12"));
                 }
             }).Start();
        }

        /// <summary>
        /// 获取OB升级Byte
        /// </summary>
        /// <returns></returns>
        private List<byte> GetOBUpdataBytes()
        {
            // Produces sixteen bytes for offsets 0 to 15 in value/complement pairs. If any step
            // throws, the partial list is discarded and null is returned.
            List<byte> bytes = new List<byte>();
            try
            {
                // 0地址：只读保护
                string CmbRDPValue = ((ContentControl)this.CmbRDP.SelectedValue).Tag == null ? "AA" : ((ContentControl)this.CmbRDP.SelectedValue).Tag.ToString();
                // A null Tag falls back to "AA".
                byte RDPbyte = Convert.ToByte(CmbRDPValue, 16);
                bytes.Add(RDPbyte);

                // 1地址：反码
                string format1 = Convert.ToString(RDPbyte, 2).PadLeft(8, '0');//二进制
                string format1Reverse = string.Empty;
                foreach (var item in format1)
                {
                    format1Reverse += BitInverted(item).ToString();
                }
                // For "AA", 0xAA becomes "10101010", the complement string is "01010101", and the
                // complement byte is 0x55.
                byte Reverse1 = Convert.ToByte(format1Reverse, 2);
                bytes.Add(Reverse1);

                // 2地址：用户设置
                string format2 = string.Empty;
                format2 += ChbSW.IsChecked.Value ? "1" : "0";
                format2 += ChbStop.IsChecked.Value ? "1" : "0";
                format2 += ChbSTDBY.IsChecked.Value ? "1" : "0";
                // Positions 3 and 7 are always written as 1, because the UI has no control for
                // them.
                format2 += "1";
                format2 += ChbBoot.IsChecked.Value ? "1" : "0";
                format2 += ChbVDDA.IsChecked.Value ? "1" : "0";
                format2 += ChbRAM.IsChecked.Value ? "1" : "0";
                format2 += "1";

                // The string was built bit 0 first, so reversing it puts SW in the least
                // significant bit. With only SW ticked, "10010001" becomes "10001001" = 0x89.
                format2 = ReverseStr(format2);
                byte Byte2 = Convert.ToByte(format2, 2);
                bytes.Add(Byte2);

                // 3地址：用户设置反码
                string Format3 = string.Empty;
                // The reversed string is inverted, so the complement byte matches Byte2: 0x89
                // gives 0x76.
                foreach (var item in format2)
                {
                    Format3 += BitInverted(item).ToString();
                }

                byte Byte3 = Convert.ToByte(Format3, 2);
                bytes.Add(Byte3);

                // 4地址：nRDP
                byte Byte4 = Convert.ToByte(this.TxtData0.Text, 16);
                bytes.Add(Byte4);

                // 5地址：nRDP反码
                string format5 = Convert.ToString(Byte4, 2).PadLeft(8, '0');
                string format5Reverse = string.Empty;
                foreach (var item in format5)
                {
                    format5Reverse += BitInverted(item).ToString();
                }
                byte Byte5 = Convert.ToByte(format5Reverse, 2);
                bytes.Add(Byte5);

                // 6地址：nRDP2
                byte Byte6 = Convert.ToByte(this.TxtData1.Text, 16);
                bytes.Add(Byte6);

                // 7地址：nRDP2反码
                string format7 = Convert.ToString(Byte6, 2).PadLeft(8, '0');
                string format7Reverse = string.Empty;
                foreach (var item in format7)
                {
                    format7Reverse += BitInverted(item).ToString();
                }
                byte Byte7 = Convert.ToByte(format7Reverse, 2);
                bytes.Add(Byte7);

                // A checkbox whose IsChecked is null makes .Value throw, and that also leads to
                // the catch. With fewer than 32 checkboxes the indexing throws as well.
                List<CheckBox> checkBoxes = ControlUtils.GetChildObjects<CheckBox>(this.ChbnWRPControls, string.Empty);

                // 8地址：nWRP0-0
                string format8 = string.Empty;
                for (int i = 0; i < 8; i++)
                {
                    format8 += checkBoxes[i].IsChecked.Value ? "1" : "0";
                }

                // Checkbox i becomes bit (i mod 8) of its byte. With WRP0 and WRP3 ticked,
                // "10010000" reverses to "00001001" = 0x09, and its complement is 0xF6.
                format8 = ReverseStr(format8);
                byte Byte8 = Convert.ToByte(format8, 2);
                bytes.Add(Byte8);
                // 9地址：nWRP0-0反码
                string format9 = string.Empty;
                foreach (var item in format8)
                {
                    format9 += BitInverted(item).ToString();
                }
                byte Byte9 = Convert.ToByte(format9, 2);
                bytes.Add(Byte9);

                // 10地址：nWRP9-8
                string format10 = string.Empty;
                for (int i = 8; i < 16; i++)
                {
                    format10 += checkBoxes[i].IsChecked.Value ? "1" : "0";
                }
                format10 = ReverseStr(format10);
                byte Byte10 = Convert.ToByte(format10, 2);
                bytes.Add(Byte10);

                // 11地址：nWRP9-8反码
                string format11 = string.Empty;
                foreach (var item in format10)
                {
                    format11 += BitInverted(item).ToString();
                }
                byte Byte11 = Convert.ToByte(format11, 2);
                bytes.Add(Byte11);

                // 12地址：nWRP17-16
                string format12 = string.Empty;

                for (int i = 16; i < 24; i++)
                {
                    format12 += checkBoxes[i].IsChecked.Value ? "1" : "0";
                }
                format12 = ReverseStr(format12);
                byte Byte12 = Convert.ToByte(format12, 2);
                bytes.Add(Byte12);

                // 13地址：nWRP17-16反码
                string format13 = string.Empty;
                foreach (var item in format12)
                {
                    format13 += BitInverted(item).ToString();
                }
                byte Byte13 = Convert.ToByte(format13, 2);
                bytes.Add(Byte13);

                // 14地址：nWRP25-24
                string format14 = string.Empty;

                for (int i = 24; i < 32; i++)
                {
                    format14 += checkBoxes[i].IsChecked.Value ? "1" : "0";
                }

                format14 = ReverseStr(format14);
                byte Byte14 = Convert.ToByte(format14, 2);
                bytes.Add(Byte14);

                // 15地址：nWRP25-24反码
                string format15 = string.Empty;
                foreach (var item in format14)
                {
                    format15 += BitInverted(item).ToString();
                }
                byte Byte15 = Convert.ToByte(format15, 2);
                bytes.Add(Byte15);
            }
            catch
            {
                // Returning null, not a partial list, tells BtnUpdata_Click to stop without
                // writing anything.
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error2"));
                return null;
            }
            return bytes;
        }
        /// <summary>
        /// 字符反转
        /// </summary>
        /// <param name="s">字符串</param>
        /// <returns></returns>
        private string ReverseStr(string s)
        {
            // Converts between the most-significant-bit-first strings from Convert.ToString and
            // the bit-indexed order the controls use. Applying it twice gives back the input.
            char[] arrChar = s.ToArray();
            Array.Reverse(arrChar);
            return new string(arrChar);
        }
        /// <summary>
        /// 芯片恢复
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnRecovery_Click(object sender, RoutedEventArgs e)
        {
            this.LdCustom.IsRunning = true;
            new Thread(delegate ()
            {
                // The single command byte is sent through DfuDnload. The final argument follows
                // USBDeviceUtils.Protect.
                byte[] recover = new byte[] { 0x92 };
                bool ok = true;
                if (USBDeviceUtils.Protect)
                {
                    ok = USBDeviceUtils.DfuDnload(string.Empty, recover, true, 0, true);
                }
                else
                {
                    ok = USBDeviceUtils.DfuDnload(string.Empty, recover, true, 0, false);
                }
                USBDeviceUtils.ReconnectDevice();
                // After the reconnect the view is re-read on the UI thread, so the new protection
                // state shows before the result is reported.
                this.Dispatcher.Invoke(() =>
                {
                    InitView();
                    this.LdCustom.IsRunning = false;
                });
                if (ok)
                {
                    MainWindowViewModel.Logger.Info(MainWindow.rm.GetString("Info3"));
                }
                else
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("Error3"));
                }
            }).Start();
        }
        /// <summary>
        /// 文档改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TxtData0_TextChanged(object sender, TextChangedEventArgs e)
        {
            string s = this.TxtData0.Text;
            // The text must start with "0x" or "0X" and have at least one digit after it. Deleting
            // down to "0x" shows the error and resets to "0x00", and that reset fires this handler
            // again and passes.
            if (!(s.StartsWith("0x") || s.StartsWith("0X")) || !(s.Length > 2))
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error14"));
                this.TxtData0.Text = "0x00";
                return;
            }
            if (s.Length > 4)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error15"));
                // Truncating keeps two hex digits, so "0x123" becomes "0x12". Setting Text
                // re-enters this handler, which checks the shorter text.
                this.TxtData0.Text = s.Substring(0, 4);
                return;
            }
            try
            {
                // This only tests parsing; for example "0xG1" fails and is replaced by "0x00".
                Convert.ToByte(s, 16);
            }
            catch
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error16"));
                this.TxtData0.Text = "0x00";
                return;
            }
        }
        /// <summary>
        /// 文档改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TxtData1_TextChanged(object sender, TextChangedEventArgs e)
        {
            string s = this.TxtData1.Text;
            // Same rules as TxtData0_TextChanged, applied to the second data byte.
            if (!(s.StartsWith("0x") || s.StartsWith("0X")) || !(s.Length > 2))
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error14"));
                this.TxtData1.Text = "0x00";
                return;
            }
            if (s.Length > 4)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error15"));
                this.TxtData1.Text = s.Substring(0, 4);
                return;
            }
            try
            {
                Convert.ToByte(s, 16);
            }
            catch
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error16"));
                this.TxtData1.Text = "0x00";
                return;
            }
        }
    }
}
