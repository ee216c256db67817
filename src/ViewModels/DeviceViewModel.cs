/*
 * Finds DFU devices by opening native device indexes 0, 1, 2 and so on until the library returns
 * no handle. Each descriptor text becomes a Device that keeps its open handle; a handle whose
 * descriptor cannot be read is closed and skipped. Device is a bindable selection that raises
 * PropertyChanged on every set, even when the value is unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using WpfUsbDfu.Models;
using WpfUsbDfu.Utils;

namespace WpfUsbDfu.ViewModels
{
    /// <summary>
    /// 设备搜索与选择
    /// </summary>
    public class DeviceViewModel : INotifyPropertyChanged
    {
        private Device _Device;

        /// <summary>
        /// 下拉框选中的设备
        /// </summary>
        public Device Device
        {
            get => this._Device;
            set
            {
                this._Device = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Device)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 打开所有 DFU 设备
        /// </summary>
        /// <returns>设备列表</returns>
        public List<Device> GetDevices()
        {
            List<Device> devices = new List<Device>();
            // The loop has no upper bound and ends only at the first index that yields no handle.
            for (int i = 0; ; i++)
            {
                IntPtr handle = DataInteraction.USBDevice_Open(i);
                if (handle == IntPtr.Zero)
                {
                    break;
                }

                StringBuilder text = new StringBuilder(256);
                if (!DataInteraction.USBDevice_GetDescriptorText(handle, text, text.Capacity))
                {
                    DataInteraction.USBDevice_Close(handle);
                    continue;
                }

                // "VID_0483&PID_DF11&<serial>&<product>": the serial keeps the text unique and the
                // same after a reconnect; the product is the chip name.
                string[] fields = text.ToString().Split('&');
                // The text must split into at least four fields, or fields[3] throws
                // IndexOutOfRangeException; "VID_0483&PID_DF11&ABC&APM32F072" gives Vid "0483",
                // Pid "DF11", Type "APM32F072" and Content "APM32F072 (ABC)".
                devices.Add(new Device
                {
                    Point = handle,
                    DeviceString = text.ToString(),
                    Vid = fields[0].Replace("VID_", ""),
                    Pid = fields[1].Replace("PID_", ""),
                    Type = fields[3],
                    Content = fields[3] + " (" + fields[2] + ")",
                });
            }
            return devices;
        }
    }
}
