using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WpfUsbDfu.Utils
{
    /// <summary>
    /// USB DFU 驱动库接口
    /// </summary>
    public static class DataInteraction
    {
        /// <summary>
        /// 驱动库名：Windows 上为 USBDevice.dll，Linux 上为 libUSBDevice.so
        /// </summary>
        private const string DllName = "USBDevice";

        /// <summary>
        /// Flash 起始地址
        /// </summary>
        public const int APM32F072StartAdress = 0x08000000;

        /// <summary>
        /// APM32F072 Flash 最后一个字节（128 KB）
        /// </summary>
        public const int APM32F072EndAdress = 0x0801FFFF;

        /// <summary>
        /// APM32F407 Flash 结束地址（1 MB，不含）
        /// </summary>
        public const int APM32407EndAdress = 0x08100000;

        /// <summary>
        /// APM32L072 Flash 最后一个字节（192 KB）
        /// </summary>
        public const int APM32L072EndAdress = 0x0802FFFF;

        /// <summary>
        /// 请求类型
        /// </summary>
        public enum USBD_FUNCTION
        {
            USBD_FUNCTION_USB_REQUEST = 0,
        }

        /// <summary>
        /// 控制管道请求；Length 在返回时为实际传输的字节数
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CONTROLPIPE_REQ
        {
            public byte Function;
            public byte Direction;
            public byte Request;
            public ushort Value;
            public ushort Index;
            public ushort Length;
        }

        /// <summary>
        /// 打开第 index 个 DFU 设备，没有时返回 IntPtr.Zero
        /// </summary>
        [DllImport(DllName)]
        public static extern IntPtr USBDevice_Open(int index);

        /// <summary>
        /// 读取设备描述文本："VID_xxxx&amp;PID_xxxx&amp;序列号&amp;产品名"
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi)]
        public static extern bool USBDevice_GetDescriptorText(IntPtr hdevice, StringBuilder text, int size);

        /// <summary>
        /// 控制管道请求
        /// </summary>
        [DllImport(DllName)]
        public static extern bool USBDevice_ControlPipeRequest(IntPtr hdevice, ref CONTROLPIPE_REQ req, IntPtr buffer);

        /// <summary>
        /// 关闭设备
        /// </summary>
        [DllImport(DllName)]
        public static extern bool USBDevice_Close(IntPtr hdevice);
    }
}
