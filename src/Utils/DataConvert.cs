/*
 * Parses hex text into bytes.
 */
using System;

namespace WpfUsbDfu.Utils
{
    /// <summary>
    /// 数据转换
    /// </summary>
    public class DataConvert
    {
        /// <summary>
        /// 16进制字符串转字节数组，两个字符一个字节
        /// </summary>
        public byte[] StrToHexByte(string hexString)
        {
            // Integer division halves the length, so an odd trailing character is dropped: "ABC"
            // gives the single byte 0xAB; a non-hex pair throws FormatException.
            byte[] bytes = new byte[hexString.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
