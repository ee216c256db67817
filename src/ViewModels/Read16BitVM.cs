/*
 * Reads a range from the connected device and lays it out as 16-byte rows, each with eight
 * little-endian 2-byte cells and an ASCII column; ReadFormat does all the formatting.
 */
using System;
using System.Collections.Generic;
using WpfUsbDfu.Models;
using WpfUsbDfu.Utils;

namespace WpfUsbDfu.ViewModels
{
    /// <summary>
    /// 16 位读取
    /// </summary>
    public class Read16BitVM
    {
        public List<Read16Model> Rows { get; } = new List<Read16Model>();

        public Read16BitVM(string address, string length)
        {
            // length is hex text, so "0x10" reads 16 bytes and yields one row; an empty result, as
            // from a protected chip, yields no rows.
            byte[] datas = USBDeviceUtils.DfuUpload(MainWindowViewModel.Pointer, address, Convert.ToInt32(length, 16));
            // Bytes 48 65 at the start of a row show as "6548"; in a short last row, cells past
            // the end are empty strings.
            for (int offset = 0; offset < datas.Length; offset += 16)
            {
                Rows.Add(new Read16Model
                {
                    Address = ReadFormat.Address(address, offset),
                    Data0 = ReadFormat.Cell(datas, offset, 2),
                    Data2 = ReadFormat.Cell(datas, offset + 2, 2),
                    Data4 = ReadFormat.Cell(datas, offset + 4, 2),
                    Data6 = ReadFormat.Cell(datas, offset + 6, 2),
                    Data8 = ReadFormat.Cell(datas, offset + 8, 2),
                    DataA = ReadFormat.Cell(datas, offset + 10, 2),
                    DataC = ReadFormat.Cell(datas, offset + 12, 2),
                    DataE = ReadFormat.Cell(datas, offset + 14, 2),
                    ASSCII = ReadFormat.Ascii(datas, offset),
                });
            }
        }
    }
}
