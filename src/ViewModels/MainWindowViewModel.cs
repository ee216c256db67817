using System;
using System.Collections.Generic;
using NLog;
using WpfUsbDfu.Models;

namespace WpfUsbDfu.ViewModels
{
    /// <summary>
    /// 全局连接状态
    /// </summary>
    public static class MainWindowViewModel
    {
        /// <summary>
        /// 已连接芯片名（设备的 Type）
        /// </summary>
        public static string DeviceName;

        /// <summary>
        /// 已连接设备文本，重连时按它找回设备
        /// </summary>
        public static string DeviceString;

        /// <summary>
        /// 已连接设备句柄，IntPtr.Zero 表示未连接
        /// </summary>
        public static IntPtr Pointer = IntPtr.Zero;

        /// <summary>
        /// 搜索到的设备
        /// </summary>
        public static List<Device> Devices = new List<Device>();

        public static bool isEnglish = true;

        /// <summary>
        /// UPLOAD 分包大小，不能超过 DfuUpload 的 4096 字节缓存
        /// </summary>
        public static int MaxLength = 2048;

        /// <summary>
        /// 日志，写入程序目录下的文件（见 NLog.config）
        /// </summary>
        public static Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
