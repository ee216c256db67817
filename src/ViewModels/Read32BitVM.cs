/*
 * Uses the same layout as the 16-bit view, but each 16-byte row has four 4-byte little-endian
 * cells.
 */
using System;
using System.Collections.Generic;
using WpfUsbDfu.Models;
using WpfUsbDfu.Utils;

namespace WpfUsbDfu.ViewModels
{
    /// <summary>
    /// 32 位读取
    /// </summary>
    public class Read32BitVM
    {
        public List<Read32Model> Rows { get; } = new List<Read32Model>();

        public Read32BitVM(string address, string length)
        {
            // "0x20" reads 32 bytes, giving one row at the start address and one at start plus
            // 0x10.
            byte[] datas = USBDeviceUtils.DfuUpload(MainWindowViewModel.Pointer, address, Convert.ToInt32(length, 16));
            // Bytes 48 65 6C 6C show as "6C6C6548"; a short last row leaves its missing cells
            // empty.
            for (int offset = 0; offset < datas.Length; offset += 16)
            {
                Rows.Add(new Read32Model
                {
                    Address = ReadFormat.Address(address, offset),
                    Data0 = ReadFormat.Cell(datas, offset, 4),
                    Data4 = ReadFormat.Cell(datas, offset + 4, 4),
                    Data8 = ReadFormat.Cell(datas, offset + 8, 4),
                    DataC = ReadFormat.Cell(datas, offset + 12, 4),
                    ASSCII = ReadFormat.Ascii(datas, offset),
                });
            }
        }
    }
}
