/*
 * Reads a range from the connected device and keeps the raw bytes in Datas. Unless only the bytes
 * are wanted, it also lays them out as 16-byte rows of single-byte cells with an ASCII column.
 * One-byte cells are never reversed, so they show memory order directly.
 */
using System;
using System.Collections.Generic;
using WpfUsbDfu.Models;
using WpfUsbDfu.Utils;

namespace WpfUsbDfu.ViewModels
{
    /// <summary>
    /// 8 位读取
    /// </summary>
    public class Read8BitVM
    {
        /// <summary>
        /// 读到的字节
        /// </summary>
        public byte[] Datas { get; }

        public List<Read8Model> Rows { get; } = new List<Read8Model>();

        /// <param name="onlyDatas">只要字节（保存文件），不生成表格行</param>
        public Read8BitVM(string address, string length, bool onlyDatas)
        {
            Datas = USBDeviceUtils.DfuUpload(MainWindowViewModel.Pointer, address, Convert.ToInt32(length, 16));
            // Returning here leaves Rows as its initial empty list, while Datas still holds
            // everything that was read.
            if (onlyDatas)
            {
                return;
            }

            // "0x25" is 37 bytes, giving rows at offsets 0, 16 and 32; the last row holds five
            // bytes, so its Data5 through DataF are empty strings and its ASCII column has five
            // characters.
            for (int offset = 0; offset < Datas.Length; offset += 16)
            {
                Rows.Add(new Read8Model
                {
                    Address = ReadFormat.Address(address, offset),
                    Data0 = ReadFormat.Cell(Datas, offset, 1),
                    Data1 = ReadFormat.Cell(Datas, offset + 1, 1),
                    Data2 = ReadFormat.Cell(Datas, offset + 2, 1),
                    Data3 = ReadFormat.Cell(Datas, offset + 3, 1),
                    Data4 = ReadFormat.Cell(Datas, offset + 4, 1),
                    Data5 = ReadFormat.Cell(Datas, offset + 5, 1),
                    Data6 = ReadFormat.Cell(Datas, offset + 6, 1),
                    Data7 = ReadFormat.Cell(Datas, offset + 7, 1),
                    Data8 = ReadFormat.Cell(Datas, offset + 8, 1),
                    Data9 = ReadFormat.Cell(Datas, offset + 9, 1),
                    DataA = ReadFormat.Cell(Datas, offset + 10, 1),
                    DataB = ReadFormat.Cell(Datas, offset + 11, 1),
                    DataC = ReadFormat.Cell(Datas, offset + 12, 1),
                    DataD = ReadFormat.Cell(Datas, offset + 13, 1),
                    DataE = ReadFormat.Cell(Datas, offset + 14, 1),
                    DataF = ReadFormat.Cell(Datas, offset + 15, 1),
                    ASSCII = ReadFormat.Ascii(Datas, offset),
                });
            }
        }
    }
}
