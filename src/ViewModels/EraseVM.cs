using System;
using System.Collections.Generic;
using WpfUsbDfu.Models;

namespace WpfUsbDfu.ViewModels
{
    /// <summary>
    /// 擦除扇区
    /// </summary>
    public class EraseVM
    {
        /// <summary>
        /// 当前芯片的擦除扇区，文本为 "起始-结束"
        /// </summary>
        public List<CheckBoxModel> GetSectorData()
        {
            List<CheckBoxModel> sectors = new List<CheckBoxModel>();
            // Each entry of OtherAddress is a run of equal sectors: start, size (hex) and count.
            foreach (List<string> run in MainWindow.productModelsCurrent.OtherAddress)
            {
                int start = Convert.ToInt32(run[0], 16);
                int size = Convert.ToInt32(run[1], 16);
                for (int i = 0; i < Convert.ToInt32(run[2]); i++, start += size)
                {
                    sectors.Add(new CheckBoxModel { txt = $"0x{start:X8}-0x{start + size:X8}", startAddress = start });
                }
            }
            return sectors;
        }
    }
}
