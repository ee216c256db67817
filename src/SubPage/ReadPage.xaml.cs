/*
 * Shows a block of device memory, read over the USB DFU link, in a grid. The user can edit one
 * cell at a time and have that change written back to the device, or save the whole block to a
 * .bin file. The address and length boxes feed each read view model, and DataContext's type
 * records the chosen bit width. A finished cell edit is checked and padded, then passed to one of
 * three per-device update methods, chosen by the connected device's name. Each of these finds the
 * block holding the edited address and has UpdateData read it back and patch it, then erases it
 * (in range) and downloads it again.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Resources;
using System.Windows.Controls.Primitives;
using WpfUsbDfu.ViewModels;
using WpfUsbDfu.Models;
using WpfUsbDfu.Utils;
using WpfUsbDfu.Controls;
using WpfUsbDfu.Resources;

namespace WpfUsbDfu.SubPage
{
    /// <summary>
    /// ReadPage.xaml 的交互逻辑
    /// </summary>
    public partial class ReadPage : Page
    {
        /// <summary>
        /// Text the cell showed when editing began. DgReadData_BeginningEdit sets it, and the cell
        /// is put back to it when an edit is rejected.
        /// </summary>
        private string beginText = null;
        public ReadPage()
        {
            InitializeComponent();
            //设置语言
            SetLanguage();
            //绑定事件，实现语言切换
            LanguageSelectWindows.LanguageEvent += SetLanguage;

            // Without a device handle and name, no view model is built and the grid stays empty.
            // The default texts and the first 32-bit read below are also skipped.
            if (MainWindowViewModel.Pointer == IntPtr.Zero || MainWindowViewModel.DeviceName == null)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("DeviceError1"));
                return;
            }

            // Defaults fill only empty boxes. Both pass the format checks in AddressTextChanged
            // and LengthTextChanged, so setting them does not trigger an error message.
            if (String.IsNullOrEmpty(Address.Text)) Address.Text = "0x08000000";
            if (String.IsNullOrEmpty(DataLength.Text)) DataLength.Text = "0x400";

            //默认为 32 位
            this.Radio32.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // The 32-bit model is built here directly, so the starting view does not depend on
            // which handlers the raised Click reaches.
            this.DataContext = new Read32BitVM(Address.Text, DataLength.Text);
        }


        /// <summary>
        /// 设置语言
        /// </summary>
        private void SetLanguage()
        {
            // Clearing first keeps exactly one language dictionary merged, however often the
            // language event calls this method.
            Resources.MergedDictionaries.Clear();
            ResourceDictionary lan = new ResourceDictionary();
            if (MainWindowViewModel.isEnglish)
            {
                lan.Source = new Uri("pack://application:,,,/Language/EnglishLanguage.xaml", UriKind.Absolute);
                // MainWindow.rm is static and shared, so every later GetString call, on this page
                // or elsewhere, uses the language picked here.
                MainWindow.rm = new ResourceManager(typeof(EnglishText));
            }
            else
            {
                lan.Source = new Uri("pack://application:,,,/Language/ChineseLanguage.xaml", UriKind.Absolute);
                MainWindow.rm = new ResourceManager(typeof(ChineseText));
            }
            Resources.MergedDictionaries.Add(lan);
        }


        #region 单选项 BitItem


        //添加转换方法
        private void Radioitem_Bit16(object sender, RoutedEventArgs e)
        {
            // Each width handler builds a new model from the current address and length text, so
            // switching width also applies any edits made to those two boxes.
            DataContext = new Read16BitVM(Address.Text, DataLength.Text);
        }

        //添加转换方法
        private void Radioitem_Bit32(object sender, RoutedEventArgs e)
        {
            DataContext = new Read32BitVM(Address.Text, DataLength.Text);
        }

        //添加转换方法
        private void Radioitem_Bit8(object sender, RoutedEventArgs e)
        {
            DataContext = new Read8BitVM(Address.Text, DataLength.Text, false);
        }

        /// <summary>
        /// 读取按钮：按当前选择的位宽重新读取
        /// </summary>
        private void BtnRead_Click(object sender, RoutedEventArgs e)
        {
            // The type of the current DataContext is the only record of the chosen width, so
            // rereading rebuilds a model of the same kind. Any other context, including none,
            // falls back to 32-bit.
            if (DataContext is Read8BitVM)
            {
                Radioitem_Bit8(sender, e);
            }
            else if (DataContext is Read16BitVM)
            {
                Radioitem_Bit16(sender, e);
            }
            else
            {
                Radioitem_Bit32(sender, e);
            }
        }

        #endregion


        /// <summary>
        /// 判断是否16进制数
        /// </summary>
        /// <param name="str">字符串数据</param>
        /// <returns>是否</returns>
        private bool IsHexData(String str)
        {
            // Accepts only 0-9, a-f and A-F, e.g. "08000000" and "3fF" pass, "0g" fails. An empty
            // string returns true, but both callers strip the prefix only after checking the text
            // is longer than two characters.
            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// 地址过滤
        /// </summary>
        /// <param name="sender">The.</param>
        /// <param name="e">The Events.</param>
        private void AddressTextChanged(object sender, TextChangedEventArgs e)
        {
            String address = Address.Text;
            // && binds tighter than ||, so the text is reset when it lacks a 0x or 0X prefix, or
            // is only that prefix, e.g. "08000000" or "0x". Setting Address.Text raises this
            // handler again, and the default then passes.
            if (!address.StartsWith("0x") && !address.StartsWith("0X") || address.Length <= 2)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("AddressError5"));
                Address.Text = "0x08000000";
                return;
            }

            // Ten characters is the prefix plus eight hex digits, one 32-bit value. Longer text is
            // cut to ten rather than reset; the cut text re-enters this handler and only then is
            // checked for hex digits.
            if (address.Length > 10)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("AddressError2"));
                Address.Text = address.Substring(0, 10);
            }
            else
            {
                address = address.Substring(2);
                if (!IsHexData(address))
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("AddressError4"));
                    Address.Text = "0x08000000";
                    return;
                }
            }
        }

        /// <summary>
        /// 长度过滤
        /// </summary>
        /// <param name="sender">The.</param>
        /// <param name="e">The Events.</param>
        private void LengthTextChanged(object sender, TextChangedEventArgs e)
        {
            String address = DataLength.Text;
            // Same format rules as the address filter, but every failure, including overlong text,
            // resets the length to 0x400 instead of cutting it.
            if (!address.StartsWith("0x") && !address.StartsWith("0X") || address.Length <= 2)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error14"));
                DataLength.Text = "0x400";
                return;
            }

            if (address.Length > 10)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error4"));
                DataLength.Text = "0x400";
            }
            else
            {
                address = address.Substring(2);
                if (!IsHexData(address))
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("AddressError3"));
                    DataLength.Text = "0x400";
                    return;
                }
            }
        }


        /// <summary>
        /// 设置行号的颜色
        /// </summary>
        private void ReadPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unloaded released the static language event: it is taken up again, and a language
            // chosen meanwhile is applied.
            LanguageSelectWindows.LanguageEvent -= SetLanguage;
            LanguageSelectWindows.LanguageEvent += SetLanguage;
            SetLanguage();
            // The first column is taken as the address column and coloured; the as-cast expects it
            // to be a text column.
            if (DgReadData.Columns.Count > 0)
            {
                DataGridTextColumn addressColumn = DgReadData.Columns[0] as DataGridTextColumn;
                addressColumn.Foreground = new SolidColorBrush(Color.FromRgb(22, 160, 133));
            }
        }

        /// <summary>
        /// Releases the static language event, which would otherwise keep this page alive after
        /// it is navigated away from.
        /// </summary>
        private void ReadPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            LanguageSelectWindows.LanguageEvent -= SetLanguage;
        }



        /// <summary>
        /// BIT ITEM DATAGRID 单元格编辑完成
        /// </summary>
        private void DgReadData_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit (Esc) is not written to the device.
            if (e.EditAction == DataGridEditAction.Cancel)
            {
                return;
            }
            // The editing element is expected to be a TextBox; its text is the new cell value in
            // hex digits without a prefix.
            string text = (e.EditingElement as TextBox).Text;
            // More than eight hex digits is more than four bytes, the most one cell holds, so the
            // edit is refused and the old text restored.
            if (text.Length > 8)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error4"));
                (e.EditingElement as TextBox).Text = beginText;
                return;
            }

            //如果不到 8 位就补 0
            if (text.Length < 8 && Convert.ToInt32(DataLength.Text, 16) % 4 == 0)
            {
                int amount = 8 - text.Length;
                for (int i = 0; i < amount; i++)
                {
                    text = "0" + text;
                }
            }
            if (text.Length % 2 != 0)
            {
                text = "0" + text;
            }

            //最后判断是否为 16 进制数
            Regex hexReg = new Regex("^[A-Fa-f0-9]+$");
            // The text now has an even length, so every two-character slice exists. The regex then
            // rejects any pair holding a non-hex character, e.g. "1G".
            for (int i = 0; i < text.Length; i += 2)
            {
                string temp = text.Substring(i, 2);
                if (!hexReg.IsMatch(temp))
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("Error5"));
                    (e.EditingElement as TextBox).Text = beginText;
                    return;
                }
            }

            //行地址或起始地址不为 0x08xxxxxx 时记录日志
            String header = ((Read32Model) e.Row.Item).Address;
            // The row address is parsed as hex; Convert.ToInt32 with base 16 accepts an optional
            // 0x or 0X prefix. The column offset is added later in UpdateData.
            int address = Convert.ToInt32(header, 16);
            // This only writes a log line when the row or start address lacks the 08 prefix; the
            // write still goes ahead.
            if (!((header.StartsWith("0x08") || header.StartsWith("08") || header.StartsWith("0X08")) &&
                (Address.Text.StartsWith("0x08") || Address.Text.StartsWith("08") ||
                 Address.Text.StartsWith("0X08"))))
            {
                MainWindowViewModel.Logger.Info(header + ": " + MainWindow.rm.GetString("Info4"));
            }

            // The column header is the cell's hex offset within the row. UpdateData parses it; a
            // header of "C" is mapped to 12, the same value parsing would give.
            string headerStr = e.Column.Header.ToString();
            // A device name matching none of the three branches writes nothing and shows no
            // message.
            if (MainWindowViewModel.DeviceName.Equals("APM32F072"))
            {
                if (!Update072(headerStr, text, address))
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("Error6"));
                }
            }
            else if (MainWindowViewModel.DeviceName.Equals("APM32F407"))
            {
                if (!Update407(text, address, headerStr))
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("Error6"));
                }
            }
            else if (MainWindowViewModel.DeviceName.Equals("APM32L072"))
            {
                if (!UpdateL072(headerStr, text, address))
                {
                    MessageShows.MessageShowsError(MainWindow.rm.GetString("Error6"));
                }
            }
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="text">输入数据</param>
        /// <param name="address">要更改的数据地址</param>
        /// <param name="header">当前页的第一个地址</param>
        /// <returns></returns>
        private Boolean Update407(string text, int address, string header)
        {
            // The block walk starts from the same base constant used for the other devices. Four
            // 16 KiB sectors run up to 0x08010000, one 64 KiB sector up to 0x08020000, then 128
            // KiB sectors up to the end constant.
            int startAddress = DataInteraction.APM32F072StartAdress;

            int arrayLength = 16 * 1024; //默认填充长度
            int packageSize = 2048;

            // This loop runs once; its break statements only leave it early, and every path still
            // reaches the final return true.
            for (int i = 0; i < 1; i++)
            {
                arrayLength = 16 * 1024;
                //前四个扇区
                if (address >= DataInteraction.APM32F072StartAdress &&
                    address < 0x08010000)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        int endAddress = startAddress + arrayLength;
                        // Matches when startAddress <= address < endAddress. With 16 KiB sectors
                        // from base S, address S+0x4010 misses the first sector (end S+0x4000) and
                        // matches the second, which starts at S+0x4000.
                        if (address < endAddress && address > startAddress || address == startAddress)
                        {
                            byte[] tempArray = UpdateData(header, text, address, arrayLength, startAddress);
                            if (tempArray.Length != 0)
                            {
                                //擦除当前页 这里如果不作判断的话， 不管写入数据多少都会将整页覆盖，这样导致了写入位置不正确
                                if (!USBDeviceUtils.Erase(MainWindowViewModel.Pointer, startAddress.ToString("X2")))
                                {
                                    return false;
                                }

                                // ========= 分包发送
                                int nbSplit = arrayLength / packageSize;
                                for (int loop = 0; loop < nbSplit; loop++)
                                {
                                    // ========= 分包
                                    byte[] dataArray = new byte[packageSize];

                                    for (int loop2 = 0; loop2 < packageSize; loop2++)
                                        dataArray[loop2] = tempArray[loop * packageSize + loop2];

                                    //写入页
                                    if (!(USBDeviceUtils.DfuDnload(startAddress.ToString("X2")
                                        , dataArray, false, 2)))
                                    {
                                        return false;
                                    }

                                    startAddress += packageSize;

                                }
                            }
                            else
                            {
                                return false;
                            }

                            // Only the sector holding the address is rewritten; the break stops
                            // the walk over the remaining sectors.
                            break;
                        }
                        else
                        {
                            startAddress = endAddress;
                        }
                    }
                }
                else if (address < 0x08020000 &&
                         address >= 0x08010000)
                {
                    // One 64 KiB sector, sent as 65536 / 2048 = 32 packets.
                    arrayLength = 64 * 1024;
                    startAddress = 0x08010000;

                    for (int j = 0; j < 1; j++)
                    {
                        int endAddress = startAddress + arrayLength;
                        if (address < endAddress && address > startAddress || address == startAddress)
                        {
                            byte[] tempArray = UpdateData(header, text, address, arrayLength, startAddress);
                            if (tempArray.Length != 0)
                            {
                                //擦除当前页 这里如果不作判断的话， 不管写入数据多少都会将整页覆盖，这样导致了写入位置不正确
                                if (!USBDeviceUtils.Erase(MainWindowViewModel.Pointer, startAddress.ToString("X2")))
                                {
                                    return false;
                                }

                                // ========= 分包发送
                                int nbSplit = arrayLength / packageSize;
                                for (int loop = 0; loop < nbSplit; loop++)
                                {
                                    // ========= 分包
                                    byte[] dataArray = new byte[packageSize];

                                    for (int loop2 = 0; loop2 < packageSize; loop2++)
                                        dataArray[loop2] = tempArray[loop * packageSize + loop2];

                                    //写入页
                                    if (!(USBDeviceUtils.DfuDnload(startAddress.ToString("X2")
                                        , dataArray, false, 2)))
                                    {
                                        return false;
                                    }

                                    startAddress += packageSize;

                                }
                            }
                            else
                            {
                                return false;
                            }

                            break;
                        }
                        else
                        {
                            startAddress = endAddress;
                        }
                    }
                }
                //后 7 个扇区处理方法
                else if (address < DataInteraction.APM32407EndAdress &&
                         address >= 0x08020000)
                {
                    //每个扇区block的大小
                    arrayLength = 1024 * 128;
                    //扇区的起始地址
                    startAddress = 0x08020000;

                    for (int j = 0; j < 7; j++)
                    {
                        int endAddress = startAddress + arrayLength;

                        //判断地址是否在此扇区内，满足条件则写入，否则执行下一次循环
                        if ((address < endAddress && address > startAddress) || address == startAddress)
                        {
                            //扇区内更改
                            //先备份原始数据，将新数据更新成备份数据
                            byte[] tempArray = UpdateData(header, text, address, arrayLength, startAddress);

                            //重构数据操作后，下面就是对该扇区进行块擦除重写
                            if (tempArray.Length != 0)
                            {
                                //擦除
                                if (!USBDeviceUtils.Erase(MainWindowViewModel.Pointer, startAddress.ToString("X2")))
                                {
                                    return false;
                                }

                                // ========= 分包发送
                                int nbSplit = arrayLength / packageSize;
                                for (int loop = 0; loop < nbSplit; loop++)
                                {
                                    // ========= 分包
                                    byte[] dataArray = new byte[packageSize];

                                    for (int loop2 = 0; loop2 < packageSize; loop2++)
                                        dataArray[loop2] = tempArray[loop * packageSize + loop2];

                                    //写入页
                                    if (!(USBDeviceUtils.DfuDnload(startAddress.ToString("X2")
                                        , dataArray, false, 2)))
                                    {
                                        return false;
                                    }

                                    startAddress += packageSize;

                                }
                            }
                            else
                            {
                                return false;
                            }

                            break;
                        }
                        else
                        {
                            startAddress = endAddress;
                        }
                    }
                }
                else
                {
                    // Outside the sector ranges, the range from the text boxes is read back,
                    // patched and downloaded again with no erase step.
                    arrayLength = Convert.ToInt32(DataLength.Text, 16);
                    startAddress = Convert.ToInt32(Address.Text, 16);
                    byte[] tempArray = UpdateData(header, text, address, arrayLength, startAddress);

                    //重构数据操作后，并没有执行擦除过程
                    if (tempArray.Length != 0)
                    {
                        // ========= 分包发送，最后一包为余下的字节
                        int nbSplit = (arrayLength + packageSize - 1) / packageSize;
                        for (int loop = 0; loop < nbSplit; loop++)
                        {
                            // ========= 分包
                            byte[] dataArray = new byte[Math.Min(packageSize, arrayLength - loop * packageSize)];

                            for (int loop2 = 0; loop2 < dataArray.Length; loop2++)
                                dataArray[loop2] = tempArray[loop * packageSize + loop2];

                            //写入页
                            if (!(USBDeviceUtils.DfuDnload(startAddress.ToString("X2")
                                , dataArray, false, 2)))
                            {
                                return false;
                            }

                            startAddress += packageSize;

                        }
                    }
                    else
                    {
                        return false;
                    }

                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="text">输入数据</param>
        /// <param name="address">要更改的数据地址</param>
        /// <param name="header">当前页的第一个</param>
        /// <returns></returns>
        private Boolean Update072(string header, string text, int address)
        {
            // This device is walked in 2 KiB pages from the base constant. The page holding the
            // address is erased and then sent whole in one download, without splitting into
            // packets.
            int arrayLength = 2048;
            int startAddress = DataInteraction.APM32F072StartAdress;

            // The loop ends only through break or return. Each pass of the in-range branch moves
            // one page on, and the address lies at or above the base, so a matching page is
            // reached.
            while (true)
            {
                if (address >= DataInteraction.APM32F072StartAdress &&
                    address <= DataInteraction.APM32F072EndAdress)
                {
                    int endAddress = startAddress + arrayLength;

                    //判断地址是否在此页内，如果是则写入，否则执行下一次循环
                    if ((address < endAddress && address > startAddress) || address == startAddress)
                    {
                        //先备份原始数据，将新数据更新成备份数据
                        byte[] tempArray = UpdateData(header, text, address, arrayLength, startAddress);

                        //重构数据操作后，下面就是对该扇区进行块擦除重写
                        if (tempArray.Length != 0)
                        {
                            //擦除当前页 这里如果不作判断的话， 不管写入数据多少都会将整页覆盖，这样导致了写入位置不正确
                            if (!USBDeviceUtils.Erase(MainWindowViewModel.Pointer, startAddress.ToString("X2")))
                            {
                                return false;
                            }

                            //写入页
                            if (!(USBDeviceUtils.DfuDnload(startAddress.ToString("X2")
                                , tempArray, false, 2)))
                            {
                                return false;
                            }

                        }
                        else
                        {
                            return false;
                        }
                        break;
                    }
                    else
                    {
                        startAddress = endAddress;
                    }
                }
                else
                {
                    // An address outside the page range uses the box address and length as the
                    // block and is written without erasing.
                    arrayLength = Convert.ToInt32(DataLength.Text, 16);
                    startAddress = Convert.ToInt32(Address.Text, 16);
                    byte[] tempArray = UpdateData(header, text, address, arrayLength, startAddress);

                    //重构数据操作后，并没有执行擦除过程
                    if (tempArray.Length != 0)
                    {
                        //写入扇区
                        if (!(USBDeviceUtils.DfuDnload(startAddress.ToString("X2")
                            , tempArray, false, 2)))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }

                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="text">输入数据</param>
        /// <param name="address">要更改的数据地址</param>
        /// <param name="header">当前页的第一个</param>
        /// <returns></returns>
        private Boolean UpdateL072(string header, string text, int address)
        {
            // Same walk as Update072, but in 512-byte blocks and bounded by this device's end
            // constant.
            int arrayLength = 512;
            int startAddress = DataInteraction.APM32F072StartAdress;

            while (true)
            {
                if (address >= DataInteraction.APM32F072StartAdress &&
                    address <= DataInteraction.APM32L072EndAdress)
                {
                    int endAddress = startAddress + arrayLength;

                    //判断地址是否在此扇区内，如果是则写入，否则执行下一次循环
                    if ((address < endAddress && address > startAddress) || address == startAddress)
                    {
                        //先备份原始数据，将新数据更新成备份数据
                        byte[] tempArray = UpdateData(header, text, address, arrayLength, startAddress);

                        //重构数据操作后，下面就是对该扇区进行块擦除重写
                        if (tempArray.Length != 0)
                        {
                            //擦除
                            if (!USBDeviceUtils.Erase(MainWindowViewModel.Pointer, startAddress.ToString("X2")))
                            {
                                return false;
                            }

                            //写入 （写入的数据本身是大于等于 4 字节的，所以直接写入即可）
                            if (!(USBDeviceUtils.DfuDnload(startAddress.ToString("X2")
                                , tempArray, false, 2)))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                        break;
                    }
                    else
                    {
                        startAddress = endAddress;
                    }
                }
                else
                {
                    arrayLength = Convert.ToInt32(DataLength.Text, 16);
                    startAddress = Convert.ToInt32(Address.Text, 16);
                    byte[] tempArray = UpdateData(header, text, address, arrayLength, startAddress);

                    //重构数据操作后，并没有执行擦除过程
                    if (tempArray.Length != 0)
                    {
                        //写入扇区
                        if (!(USBDeviceUtils.DfuDnload(startAddress.ToString("X2")
                            , tempArray, false, 2)))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }

                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// 数据更新公共部分
        /// </summary>
        /// <param name="header">当前页的起始地址</param>
        /// <param name="text">修改的数据</param>
        /// <param name="address">修改数据的地址</param>
        /// <param name="arrayLength">数据长度</param>
        /// <param name="startAddress">页起始地址</param>
        /// <returns></returns>
        private byte[] UpdateData(string header, string text, int address, int arrayLength, int startAddress)
        {
            // The whole block is read back before anything is erased, so the erase-and-rewrite in
            // the callers restores every byte except the edited one. An empty read returns an
            // empty array, which every caller treats as failure before it erases.
            //拷贝数据
            byte[] vs = USBDeviceUtils.DfuUpload(MainWindowViewModel.Pointer, startAddress.ToString("X2"), arrayLength);
            if (vs.Length < 1 || vs == null)
            {
                return new byte[0];
            }

            // bitIncrease is the column offset within the row, taken from the header as hex.
            int bitIncrease;
            if (!header.Equals("C"))
            {
                bitIncrease = Convert.ToInt32(header, 16);
            }
            else
            {
                bitIncrease = 12;
            }

            // Turns the row address plus column offset into an index into the block that was read
            // back. Example: block start S, row address S+0x20 and header "4" give index 0x24.
            int realAddress = address + bitIncrease - startAddress; //位置偏差为 12

            //将修改的数据进行对应位置处理
            DataConvert m_Dc = new DataConvert();
            byte[] textBytes = m_Dc.StrToHexByte(text);

            // With a length that is a multiple of 4, the caller always pads to eight digits. Fewer
            // than four bytes here therefore returns empty, which the callers report as failure
            // before erasing anything.
            if (textBytes.Length < 4 && Convert.ToInt32(DataLength.Text, 16) % 4 == 0)
            {
                return new byte[0];
            }

            // With other lengths, one to three bytes are stored in the order they were parsed,
            // from realAddress upward.
            if (textBytes.Length < 4 && Convert.ToInt32(DataLength.Text, 16) % 4 != 0)
            {
                switch (textBytes.Length)
                {
                    case 0:
                        return new byte[0];
                    case 1:
                        vs[realAddress] = textBytes[0];
                        break;
                    case 2:
                        vs[realAddress + 1] = textBytes[1];
                        vs[realAddress] = textBytes[0];
                        break;
                    case 3:
                        vs[realAddress + 2] = textBytes[2];
                        vs[realAddress + 1] = textBytes[1];
                        vs[realAddress] = textBytes[0];
                        break;
                }
            }
            else
            {
                // Four bytes are stored in reverse order: the last parsed byte goes to the lowest
                // address. More than four cannot arrive, since the caller refuses text longer than
                // eight digits.
                vs[realAddress] = textBytes[3];
                vs[realAddress + 1] = textBytes[2];
                vs[realAddress + 2] = textBytes[1];
                vs[realAddress + 3] = textBytes[0];
            }

            return vs;
        }

        private void DgReadData_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // The cell's displayed text is kept before editing so a rejected edit can put it back;
            // the cell content is expected to be a TextBlock.
            beginText = (e.Column.GetCellContent(e.Row) as TextBlock).Text;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();

            saveFileDialog1.Filter = "bin文件(*.bin) | *.bin";

            if (saveFileDialog1.ShowDialog() == true)
            {
                // A fresh 8-bit read of the current box address and length supplies the bytes. The
                // third argument is true here, unlike in Radioitem_Bit8.
                var m_datavs = new Read8BitVM(Address.Text, DataLength.Text, true);

                //拷贝数据
                byte[] vs = m_datavs.Datas;


                // FileMode.Create replaces any existing file with the chosen name, and the read
                // bytes are written unchanged.
                var writer = new FileStream(saveFileDialog1.FileName, FileMode.Create);
                writer.Write(vs, 0, vs.Length);//将字节数组写入
                writer.Close();//关闭当前流，并释放所有与之关联的资源
                MessageShows.MessageShowsInfo(MainWindow.rm.GetString("SaveOK"));
            }

        }
    }
}
