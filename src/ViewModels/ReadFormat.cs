using System;
using System.Linq;

namespace WpfUsbDfu.ViewModels
{
    /// <summary>
    /// 读取结果的行格式：每行 16 字节
    /// </summary>
    internal static class ReadFormat
    {
        public static string Address(string startAddress, int offset)
        {
            return "0x" + (Convert.ToInt32(startAddress, 16) + offset).ToString("X8");
        }

        /// <summary>
        /// One 1-, 2- or 4-byte cell: a whole unit reads little-endian, a short last unit keeps
        /// memory order (ReadPage writes such partial edits unreversed).
        /// </summary>
        public static string Cell(byte[] datas, int offset, int width)
        {
            byte[] unit = datas.Skip(offset).Take(width).ToArray();
            if (unit.Length == width)
            {
                Array.Reverse(unit);
            }
            return string.Concat(unit.Select(b => b.ToString("X2")));
        }

        public static string Ascii(byte[] datas, int offset)
        {
            return new string(datas.Skip(offset).Take(16).Select(b => b >= 0x20 && b < 0x7F ? (char)b : '.').ToArray());
        }
    }
}
