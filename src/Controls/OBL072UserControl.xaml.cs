/*
 * Reads, shows and rewrites the option bytes of an APM32L072 device over USB DFU. InitView fetches
 * the bytes through USBDeviceUtils and decodes the read-protection byte, the user bits, the BOR
 * level and 48 write-protection bits into combo boxes and checkboxes; editing is enabled only when
 * the protection byte reads AA. The write button has GetOBUpdataBytes pack the UI back into a
 * 20-byte image of value bytes followed by their bit complements, which a worker thread sends
 * before reconnecting and re-reading on the UI thread. The protection text last read is kept in
 * oldProtectState so the write can tell whether the protection level changes. Language resources
 * follow a static event that is subscribed on construction and Loaded and released on Unloaded.
 */
using Panuon.UI.Silver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WpfUsbDfu.Models;
using WpfUsbDfu.Utils;
using WpfUsbDfu.ViewModels;

namespace WpfUsbDfu.Controls
{
    /// <summary>
    /// OBL072UserControl.xaml 的交互逻辑
    /// </summary>
    public partial class OBL072UserControl : UserControl
    {
        // 保存上一次的保护状态值
        private string oldProtectState = string.Empty;
        /// <summary>
        /// AddControls must run before any InitView call, because it creates the 48 WRP checkboxes
        /// that InitView and GetOBUpdataBytes index into.
        /// </summary>
        public OBL072UserControl()
        {
            InitializeComponent();

            // Runs once per instance and checks DeviceName only here; if another device name is
            // set at construction, the WRP list stays empty and InitView later stops at its
            // 48-checkbox check.
            AddControls();
            SetLanguage();

            // 订阅切换语言事件
            LanguageSelectWindows.LanguageEvent += SetLanguage;
        }

        /// <summary>
        /// 设置多语言
        /// </summary>
        private void SetLanguage()
        {
            // Clearing first keeps exactly one language dictionary merged, so repeated switches
            // don't stack dictionaries.
            Resources.MergedDictionaries.Clear();
            ResourceDictionary dict = new ResourceDictionary();
            if (MainWindowViewModel.isEnglish)
            {
                dict.Source = new Uri(@"pack://application:,,,/Language/EnglishLanguage.xaml", UriKind.Absolute);
                // MainWindow.rm is static, so every GetString call in this control uses whichever
                // language was set last, by any caller.
                MainWindow.rm = new System.Resources.ResourceManager(typeof(Resources.EnglishText));
            }
            else
            {
                dict.Source = new Uri(@"pack://application:,,,/Language/ChineseLanguage.xaml", UriKind.Absolute);
                MainWindow.rm = new System.Resources.ResourceManager(typeof(Resources.ChineseText));
            }
            Resources.MergedDictionaries.Add(dict);
        }

        /// <summary>
        /// 添加控件
        /// </summary>
        private void AddControls()
        {
            List<CheckBoxModel> checkBoxModels = new List<CheckBoxModel>();
            // 32 WPROT1 plus 16 WPROT2 items give 48 checkboxes, which is six groups of eight
            // bits, one group per WRP byte.
            if (MainWindowViewModel.DeviceName.Equals("APM32L072"))
            {
                for (int i = 0; i < 32; i++)
                {
                    CheckBoxModel checkBoxModel = new CheckBoxModel()
                    {
                        txt = "WPROT1_" + i.ToString(),
                    };
                    checkBoxModels.Add(checkBoxModel);
                }
                for (int i = 0; i < 16; i++)
                {
                    CheckBoxModel checkBoxModel = new CheckBoxModel()
                    {
                        txt = "WPROT2_" + i.ToString(),
                    };
                    checkBoxModels.Add(checkBoxModel);
                }
                ChbnWRPControls.ItemsSource = checkBoxModels;
            }
        }

        /// <summary>
        /// 刷新界面
        /// </summary>
        private void InitView()
        {
            // 读取选字节
            byte[] optionBytes = USBDeviceUtils.OptionBytesRead(MainWindowViewModel.Pointer);
            // A null or empty read leaves nothing to decode, so every editing control and both
            // buttons are disabled.
            if (optionBytes == null || optionBytes.Length < 1)
            {
                // 失能部分
                CmbRDP.IsEnabled = false;
                CmbLevel.IsEnabled = false;
                panel1.IsEnabled = false;
                panel2.IsEnabled = false;
                BtnRead.IsEnabled = false;
                BtnUpdata.IsEnabled = false;

                MainWindowViewModel.Logger.Error(MainWindow.rm.GetString("Error1"));
                return;
            }
            // Format "X" gives uppercase hex with no padding: 0xAA becomes "AA" and 0x0F becomes
            // "F". The text is kept for the comparison in BtnUpdata_Click.
            string protectState = optionBytes[0].ToString("X");
            oldProtectState = protectState;
            try
            {
                // 展示保护信息
                foreach (ListBoxItem cmbItem in CmbRDP.Items)
                {
                    string v = cmbItem.Content.ToString();
                    // An item is matched when its displayed text contains the hex string, not by
                    // comparing the whole text.
                    if (v.Contains(protectState))
                    {
                        cmbItem.IsSelected = true;
                    }
                }
                // Only AA enables editing. Any other level disables everything, including Read and
                // Write, and logs the RDP message.
                if (protectState != "AA")
                {
                    panel1.IsEnabled = false;
                    panel2.IsEnabled = false;
                    BtnRead.IsEnabled = false;
                    BtnUpdata.IsEnabled = false;
                    CmbRDP.IsEnabled = false;
                    CmbLevel.IsEnabled = false;

                    MainWindowViewModel.Logger.Error(MainWindow.rm.GetString("RDP"));
                    return;
                }
                panel1.IsEnabled = true;
                panel2.IsEnabled = true;
                BtnRead.IsEnabled = true;
                BtnUpdata.IsEnabled = true;
                CmbRDP.IsEnabled = true;
                CmbLevel.IsEnabled = true;

                // 展示onebyte
                string user_bin = Convert.ToString(optionBytes[1], 2).PadLeft(8, '0');
                // Convert.ToString writes the most significant bit first. Reversing puts bit n at
                // index n: 0x01 gives "00000001", which becomes "10000000", so index 0 is '1'.
                user_bin = ReverseStr(user_bin);
                // WPROT2D 仅占用一位
                ChbWprot.IsChecked = user_bin[0].ToString().Equals("1");

                // user比特2-5是设置BOR级别的
                string bor_bin = Convert.ToString(optionBytes[4], 2).PadLeft(8, '0');
                bor_bin = ReverseStr(bor_bin);
                // cmd_level lists bits 0 to 3 in index order. Example: byte 4 = 0x19 gives
                // "00011001", reversed to "10011000", so cmd_level is "1001" and the second level
                // is selected.
                string cmd_level = bor_bin[0] + "" + bor_bin[1] + "" + bor_bin[2] + "" + bor_bin[3];
                if (cmd_level.Equals("1000"))
                {
                    // 开启BOR设置复位门限为1.8V
                    ((ListBoxItem)CmbLevel.Items[0]).IsSelected = true;
                }
                else if (cmd_level.Equals("1001"))
                {
                    // 开启BOR设置复位门限为2.14V
                    ((ListBoxItem)CmbLevel.Items[1]).IsSelected = true;
                }
                else if (cmd_level.Equals("1010"))
                {
                    // 开启BOR设置复位门限为2.47V
                    ((ListBoxItem)CmbLevel.Items[2]).IsSelected = true;
                }
                else if (cmd_level.Equals("1011"))
                {
                    // 开启BOR设置复位门限为2.83V
                    ((ListBoxItem)CmbLevel.Items[3]).IsSelected = true;
                }
                else if (cmd_level.Equals("1100"))
                {
                    // 开启BOR设置复位门限为3.16V
                    ((ListBoxItem)CmbLevel.Items[4]).IsSelected = true;
                }
                else
                {
                    // 设置BOR阈值电平为默认关闭
                    ((ListBoxItem)CmbLevel.Items[5]).IsSelected = true;
                }
                // Bits 4 to 7 of byte 4 drive these four boxes; in the 0x19 example only bit 4 is
                // set, so only ChbSW is checked.
                ChbSW.IsChecked = bor_bin[4].ToString().Equals("1");
                ChbStop.IsChecked = bor_bin[5].ToString().Equals("1");
                ChbSTDBY.IsChecked = bor_bin[6].ToString().Equals("1");
                ChbBoot2.IsChecked = bor_bin[7].ToString().Equals("1");
                string useddata1 = Convert.ToString(optionBytes[5], 2).PadLeft(8, '0');
                useddata1 = ReverseStr(useddata1);
                // Only bit 7 of byte 5 is shown; GetOBUpdataBytes writes bits 0 to 6 of that byte
                // as 1.
                ChbBoot1.IsChecked = useddata1[7].ToString().Equals("1");

                // 获取 WRP控件集合
                List<CheckBox> ChbWPRPList = ControlUtils.GetChildObjects<CheckBox>(ChbnWRPControls, "");
                // If the list isn't exactly 48 the WRP bits are skipped silently, after the user
                // bits have already been shown.
                if (ChbWPRPList.Count != 48) { return; }
                // 展示wrp字节信息,第一个WRP(W4WRPR1)
                string qByte1 = Convert.ToString(optionBytes[8], 2).PadLeft(8, '0');
                qByte1 = ReverseStr(qByte1);
                // WRP values are read from bytes 8, 9, 12, 13, 16 and 17, the positions where
                // GetOBUpdataBytes places them; bytes 10, 11, 14 and 15 hold complements and
                // aren't read. Checkbox offset+n shows bit n, which relies on index n of the list
                // being the nth item.
                for (int itemX = 0; itemX < 8; itemX++)
                {
                    ChbWPRPList[itemX].IsChecked = qByte1[itemX].ToString().Equals("1");
                }
                // 第二个WRP(W4WRPR2)
                string qByte2 = Convert.ToString(optionBytes[9], 2).PadLeft(8, '0');
                qByte2 = ReverseStr(qByte2);
                for (int itemX = 0; itemX < 8; itemX++)
                {
                    ChbWPRPList[itemX + 8].IsChecked = qByte2[itemX].ToString().Equals("1");
                }
                // 第三个WRP(W4WRPR3)
                string qByte3 = Convert.ToString(optionBytes[12], 2).PadLeft(8, '0');
                qByte3 = ReverseStr(qByte3);
                for (int itemX = 0; itemX < 8; itemX++)
                {
                    ChbWPRPList[itemX + 16].IsChecked = qByte3[itemX].ToString().Equals("1");
                }
                // 第四个WRP(W4WRPR4)
                string qByte4 = Convert.ToString(optionBytes[13], 2).PadLeft(8, '0');
                qByte4 = ReverseStr(qByte4);
                for (int itemX = 0; itemX < 8; itemX++)
                {
                    ChbWPRPList[itemX + 24].IsChecked = qByte4[itemX].ToString().Equals("1");
                }

                // 第五个WRP(WPP2WRPR1)
                string qByte5 = Convert.ToString(optionBytes[16], 2).PadLeft(8, '0');
                qByte5 = ReverseStr(qByte5);
                for (int itemX = 0; itemX < 8; itemX++)
                {
                    ChbWPRPList[itemX + 32].IsChecked = qByte5[itemX].ToString().Equals("1");
                }

                // 第六个WRP(WPP2WRPR2)
                string qByte6 = Convert.ToString(optionBytes[17], 2).PadLeft(8, '0');
                qByte6 = ReverseStr(qByte6);
                for (int itemX = 0; itemX < 8; itemX++)
                {
                    ChbWPRPList[itemX + 40].IsChecked = qByte6[itemX].ToString().Equals("1");
                }
            }
            catch
            {
                // Any exception is swallowed here, for example an IndexOutOfRangeException when
                // fewer than 18 bytes come back. Error1 is logged only when protection was AA.
                if (protectState == "AA")
                {
                    MainWindowViewModel.Logger.Error(MainWindow.rm.GetString("Error1"));
                }
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Unloaded released the static language event: it is taken up again, and a language
            // chosen meanwhile is applied.
            LanguageSelectWindows.LanguageEvent -= SetLanguage;
            // Removing before adding leaves a single subscription. Without the removal, the first
            // Loaded after the constructor would subscribe a second time and SetLanguage would run
            // twice per switch.
            LanguageSelectWindows.LanguageEvent += SetLanguage;
            SetLanguage();
            // With no device handle, or with another device, nothing is read and the controls keep
            // their current state.
            if (MainWindowViewModel.Pointer == IntPtr.Zero)
            {
                return;
            }
            if (!MainWindowViewModel.DeviceName.Equals("APM32L072"))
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

        /// <summary>
        /// 读选字节
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnRead_Click(object sender, RoutedEventArgs e)
        {
            // Info1 is logged even when InitView disabled the controls and logged an error.
            InitView();
            MainWindowViewModel.Logger.Info(MainWindow.rm.GetString("Info1"));
        }

        /// <summary>
        /// 取反
        /// </summary>
        /// <param name="bit"></param>
        /// <returns></returns>
        private char BitInverted(char bit)
        {
            // Any character other than '1' becomes '1'. On the padded 8-character strings used
            // here this gives the one's complement: "10101010" becomes "01010101".
            return bit == '1' ? '0' : '1';
        }

        /// <summary>
        /// 按键：写选字节
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnUpdata_Click(object sender, RoutedEventArgs e)
        {
            // The busy indicator goes on before packing, so the early return has to switch it off
            // again.
            LdCustom.IsRunning = true;
            // 获取更新的选字节数据
            List<byte> OBUpdataBytes = GetOBUpdataBytes();
            // A null result means packing failed and GetOBUpdataBytes has already shown Error2.
            if (OBUpdataBytes == null)
            {
                LdCustom.IsRunning = false;
                return;
            }
            // 获取保护状态
            string protectState = ((ContentControl)CmbRDP.SelectedValue).Tag.ToString();
            // The protection tag and the byte list are taken on the UI thread before the thread
            // starts, because the worker doesn't touch the controls except through
            // Dispatcher.Invoke.
            Thread task = new Thread(() =>
            {
                bool optionResult = true;
                // The third argument is true only when the chosen tag doesn't contain the level
                // last read. Old "AA" with tag "AA" passes false. If no read has succeeded,
                // oldProtectState is empty, and Contains("") is always true.
                if (protectState.Contains(oldProtectState))
                {
                    optionResult = USBDeviceUtils.OptionBytesUpdate(MainWindowViewModel.Pointer, OBUpdataBytes.ToArray(), false);
                }
                else
                {
                    optionResult = USBDeviceUtils.OptionBytesUpdate(MainWindowViewModel.Pointer, OBUpdataBytes.ToArray(), true);
                }
                // The device is reconnected before the UI re-reads, so InitView sees the bytes as
                // they are after the write.
                USBDeviceUtils.ReconnectDevice();
                // Invoke blocks the worker until the spinner is off and the view is refreshed, so
                // the result message appears after the refresh.
                Dispatcher.Invoke(() =>
                {
                    LdCustom.IsRunning = false;
                    InitView();
                });
                if (optionResult)
                {
                    MessageShows.MessageShowsInfo(MainWindow.rm.GetString("Info2"));
                }
                else
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("Error12"));
                }
            });
            task.Start();
        }

        /// <summary>
        /// Builds 20 bytes. Index 0 is protection, 1 is user byte 1, 2 and 3 are their complements;
        /// 4 holds BOR and mode bits, 5 holds Boot1, 6 and 7 are their complements; then three
        /// groups of four, each made of two WRP bytes and their complements. Returns null on any
        /// exception.
        /// </summary>
        private List<byte> GetOBUpdataBytes()
        {
            List<byte> optionBytes = new List<byte>();
            try
            {
                // Byte0:Proctect
                string protectValue = ((ContentControl)CmbRDP.SelectedValue).Tag == null ? "AA" : ((ContentControl)CmbRDP.SelectedValue).Tag.ToString();
                // A missing Tag falls back to "AA". The tag is parsed as hex, so a tag that isn't
                // hex throws and ends in the catch.
                byte a = Convert.ToByte(protectValue, 16);
                optionBytes.Add(a);

                // Byte1:UserConfigByte
                string oldByte1Value = string.Empty;
                // Bit 0 carries ChbWprot and bits 1 to 7 are forced to 1 after the reversal:
                // unchecked gives "01111111", reversed to "11111110" = 0xFE; checked gives 0xFF.
                oldByte1Value += ChbWprot.IsChecked == true ? "1" : "0";
                oldByte1Value += "1111111";
                oldByte1Value = ReverseStr(oldByte1Value);
                byte old_byte1_Value = Convert.ToByte(oldByte1Value, 2);
                optionBytes.Add(old_byte1_Value);
                // 保护字节位反转
                string old_byte1_string = Convert.ToString(a, 2).PadLeft(8, '0');
                // The complement of the protection byte goes at index 2, for example 0xAA gives
                // 0x55.
                string new_byte1String = string.Empty;
                foreach (char bit in old_byte1_string)
                {
                    new_byte1String += BitInverted(bit);
                }
                byte new_byte1Value = Convert.ToByte(new_byte1String, 2);
                optionBytes.Add(new_byte1Value);

                // Byte2:UserConfigByte反转
                string old_byte2_string = Convert.ToString(old_byte1_Value, 2).PadLeft(8, '0');
                // The complement of user byte 1 goes at index 3: 0xFE gives 0x01.
                string new_byte2_string = string.Empty;
                foreach (char bit in old_byte2_string)
                {
                    new_byte2_string += BitInverted(bit);
                }
                byte new_byte2_Value = Convert.ToByte(new_byte2_string, 2);
                optionBytes.Add(new_byte2_Value);

                // Byte3:UserConfigByte
                string new_byte3String = string.Empty;
                // The level tag supplies bits 0 to 3 in index order, matching cmd_level in
                // InitView. Tag "1001" with only SW checked builds "10011000", reversed to
                // "00011001" = 0x19. The "0000" fallback reads back as the default-off item.
                new_byte3String += ((ContentControl)CmbLevel.SelectedValue).Tag == null ? "0000" : ((ContentControl)CmbLevel.SelectedValue).Tag.ToString();
                new_byte3String += ChbSW.IsChecked == true ? "1" : "0";
                new_byte3String += ChbStop.IsChecked == true ? "1" : "0";
                new_byte3String += ChbSTDBY.IsChecked == true ? "1" : "0";
                new_byte3String += ChbBoot2.IsChecked == true ? "1" : "0";
                new_byte3String = ReverseStr(new_byte3String);
                byte new_byte3Value = Convert.ToByte(new_byte3String, 2);
                optionBytes.Add(new_byte3Value);
                // byte4
                string new_byte4String = string.Empty;
                // Bits 0 to 6 are 1 and bit 7 is Boot1: checked gives 0xFF, unchecked gives 0x7F.
                new_byte4String += "1111111";
                new_byte4String += ChbBoot1.IsChecked == true ? "1" : "0";
                new_byte4String = ReverseStr(new_byte4String);
                byte new_byte4Value = Convert.ToByte(new_byte4String, 2);
                optionBytes.Add(new_byte4Value);
                // Byte5
                string old_byte5_string = Convert.ToString(new_byte3Value, 2).PadLeft(8, '0');
                // Indices 6 and 7 hold the complements of the bytes at indices 4 and 5, built the
                // same way as indices 2 and 3.
                string new_byte5_string = string.Empty;
                foreach (char bit in old_byte5_string)
                {
                    new_byte5_string += BitInverted(bit);
                }
                byte new_byte5_Value = Convert.ToByte(new_byte5_string, 2);
                optionBytes.Add(new_byte5_Value);
                // Byte6
                string old_byte6_string = Convert.ToString(new_byte4Value, 2).PadLeft(8, '0');
                string new_byte6_string = string.Empty;
                foreach (char bit in old_byte6_string)
                {
                    new_byte6_string += BitInverted(bit);
                }
                byte new_byte6_Value = Convert.ToByte(new_byte6_string, 2);
                optionBytes.Add(new_byte6_Value);

                // WPRP 1-48
                List<CheckBox> ChbWPRPList = ControlUtils.GetChildObjects<CheckBox>(ChbnWRPControls, "");
                // Group i collects checkboxes 8i to 8i+7 as one binary string.
                List<string> strList = new List<string>();
                // 8个一组共6组
                for (int i = 0; i < 6; i++)
                {
                    string groupStr = string.Empty;
                    for (int x = 0; x < 8; x++)
                    {
                        // Checkbox x of the group is written at string position x, so after the
                        // reversal it becomes bit x, the inverse of the mapping InitView uses.
                        groupStr += ChbWPRPList[x + i * 8].IsChecked == true ? "1" : "0";
                    }
                    // 如果相应位设置为 1，则实现了闪存区域对应4KB扇区的读出和写入保护
                    groupStr = ReverseStr(groupStr);
                    strList.Add(groupStr);
                }
                // Each pass takes two groups and emits value, value, complement, complement. The
                // three passes fill indices 8 to 11, 12 to 15 and 16 to 19.
                for (int i = 0; i < 6; i += 2)
                {
                    byte oldQByte = Convert.ToByte(strList[i], 2);
                    optionBytes.Add(oldQByte);
                    byte oldQByteN = Convert.ToByte(strList[i + 1], 2);
                    optionBytes.Add(oldQByteN);

                    string oldQByteString = Convert.ToString(oldQByte, 2).PadLeft(8, '0');
                    string newQByteString = string.Empty;
                    foreach (char bit in oldQByteString)
                    {
                        newQByteString += BitInverted(bit);
                    }
                    byte newQByteValue = Convert.ToByte(newQByteString, 2);
                    optionBytes.Add(newQByteValue);

                    string oldQByteNString = Convert.ToString(oldQByteN, 2).PadLeft(8, '0');
                    string newQByteNString = string.Empty;
                    foreach (char bit in oldQByteNString)
                    {
                        newQByteNString += BitInverted(bit);
                    }
                    byte newQByteNValue = Convert.ToByte(newQByteNString, 2);
                    optionBytes.Add(newQByteNValue);
                }
            }
            catch
            {
                // Any failure, such as no selection in a combo box or a tag that doesn't parse,
                // shows Error2 and discards the partial list.
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error2"));
                optionBytes = null;
            }
            return optionBytes;
        }

        /// <summary>
        /// 字符串反转
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private string ReverseStr(string s)
        {
            // Turns between Convert.ToString's most-significant-first text and strings indexed by
            // bit number. Reversing twice restores the input.
            char[] arr = s.ToArray();
            Array.Reverse(arr);
            return new string(arr);
        }

        /// <summary>
        /// 按键：复位选字节
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnRecovery_Click(object sender, RoutedEventArgs e)
        {
            LdCustom.IsRunning = true;
            // The busy indicator is switched off only inside the Invoke below, after the download,
            // the reconnect and the re-read.
            Thread task = new Thread(() =>
            {
                // 0xaa背离值
                byte[] dnloadData = new byte[] { 0b_10010010 };
                bool flag = true;
                // Both calls send the same single byte; only the last argument changes, following
                // USBDeviceUtils.Protect.
                if (USBDeviceUtils.Protect)
                {
                    flag = USBDeviceUtils.DfuDnload(string.Empty, dnloadData, true, 0, true);
                }
                else
                {
                    flag = USBDeviceUtils.DfuDnload(string.Empty, dnloadData, true, 0, false);
                }
                // Unlike the write path, the reconnect here runs on the UI thread inside Invoke,
                // followed by the re-read.
                this.Dispatcher.Invoke(() =>
                {
                    USBDeviceUtils.ReconnectDevice();
                    InitView();
                    LdCustom.IsRunning = false;
                });
                // Success is only logged, while failure shows a message box from the worker
                // thread.
                if (flag)
                {
                    MainWindowViewModel.Logger.Info(MainWindow.rm.GetString("Info3"));
                }
                else
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("Error3"));
                }
            });
            task.Start();
        }
    }
}
