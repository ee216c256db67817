/*
 * Runs the DFU control-request exchange with a USB device for reading, writing, erasing, starting
 * the application and handling the chip's protection flag. Each operation builds a
 * DataInteraction.CONTROLPIPE_REQ, sends it through USBDevice_ControlPipeRequest and then polls
 * GetStatus up to six times. It finishes with ClearStatus if the device ended in DfuError, or
 * AbortStatus otherwise. Address-based operations first send a SetAddress download, which can set
 * the shared Protect flag. Protect then blocks later uploads and non-option downloads. Device
 * handles, the selected device and its name all come from static members of MainWindowViewModel,
 * so calls depend on that shared state being filled in first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using WpfUsbDfu.Models;
using WpfUsbDfu.ViewModels;

namespace WpfUsbDfu.Utils
{

    /// <summary>
    /// USB DFU 设备类
    /// </summary>
    public static class USBDeviceUtils
    {
        #region 参数

        /// <summary>
        /// UPLOAD/DOWNLOAD缓存大小
        /// </summary>
        private const int tempLength = 4096;

        /// <summary>
        /// 地址大小
        /// </summary>
        private const byte dnLAddressNum = 33;

        /// <summary>
        /// 芯片是否有保护
        /// </summary>
        public static bool Protect = false;

        /// <summary>
        /// 无设备标志
        /// </summary>
        public static bool NoDevice = false;

        /// <summary>
        /// 有保护事件
        /// </summary>
        public static event Handle ProtectEvent;

        /// <summary>
        /// 失去设备事件
        /// </summary>
        public static event Handle LoseDeviceEvent;

        /// <summary>
        /// 无保护事件
        /// </summary>
        public static event Handle UnProtectEvent;
        #endregion

        /// <summary>
        /// DFU_UPLOAD
        /// </summary>
        /// <param name="hdevice">设备句柄</param>
        /// <param name="addressStr">地址</param>
        /// <param name="length">长度</param>
        /// <param name="index">块序号起始值</param>
        /// <returns>UPLOAD结果</returns>
        public static byte[] DfuUpload(IntPtr hdevice, string addressStr, int length, int index = 2)
        {
            // Reads length bytes in chunks of MainWindowViewModel.MaxLength and joins them. For
            // each chunk it sets the address when addressStr is given, sends DFU_UPLOAD, polls for
            // DfuUpLoad_IDLE and resets the state. It returns an empty array on a failed address
            // write, on Protect or on a failed request, and discards the chunks already read. A
            // length of 0 makes count 0 and returns an empty array with no USB traffic.
            bool status;
            // Number of chunks, rounded up; with MaxLength 2048 and length 5000 this is ceil(2.44)
            // = 3.
            int count = (int)Math.Ceiling(length / (double)MainWindowViewModel.MaxLength);

            byte[] tempBytes = new byte[tempLength];
            // Unmanaged receive buffer sized for one full chunk and reused for every chunk; it is
            // freed in the finally block whichever way the method exits.
            IntPtr ptrTemp = Marshal.AllocHGlobal(MainWindowViewModel.MaxLength);

            List<byte> aRByte = new List<byte>();
            try
            {

                for (int i = 0; i < count; i++)
                {
                    int curCount = 0;
                    // With MaxLength 2048 and length 5000, chunks 0 and 1 read 2048 bytes and the
                    // last reads 5000 % 2048 = 904; a length that divides evenly reads full chunks
                    // throughout.
                    if (length <= MainWindowViewModel.MaxLength)
                    {
                        curCount = length;
                    }
                    else
                    {
                        if (i == count - 1 && length % MainWindowViewModel.MaxLength != 0)
                        {
                            curCount = length % MainWindowViewModel.MaxLength;
                        }
                        else
                        {
                            curCount = MainWindowViewModel.MaxLength;
                        }
                    }

                    if (!string.IsNullOrEmpty(addressStr))
                    {
                        // Convert.ToInt32 with base 16 accepts an optional 0x prefix and throws on
                        // non-hex text; for "0x08000000", chunk 1 with MaxLength 2048 gives
                        // 0x08000800, formatted as "8000800" without a prefix.
                        int offset = Convert.ToInt32(addressStr, 16) + MainWindowViewModel.MaxLength * i;
                        string addressCurrent = string.Format("{0:X}", offset);
                        byte[] address = GetAddressBytes(addressCurrent, dnLAddressNum);

                        // Each chunk re-sends its own address, so a device read pointer is never
                        // relied on across chunks when an address is given.
                        if (!SetAddress(hdevice, address))
                        {
                            return new byte[0];
                        }
                    }

                    // Checked after SetAddress because SetAddress can set Protect when the device
                    // reports status 11, so the upload stops before any data request.
                    if (Protect)
                    {
                        return new byte[0];
                    }

                    DataInteraction.CONTROLPIPE_REQ controlPipeReq = new DataInteraction.CONTROLPIPE_REQ();
                    controlPipeReq.Function = (byte)DataInteraction.USBD_FUNCTION.USBD_FUNCTION_USB_REQUEST;
                    // Direction 1 is device-to-host, so the data lands in ptrTemp.
                    controlPipeReq.Direction = 1;
                    controlPipeReq.Request = (byte)Request.DFU_UPLOAD;
                    // The device reads at the address pointer plus (block number - 2) chunks. A
                    // chunk that has just set its own address keeps block number index (2 by
                    // default); without an address the block number grows by one per chunk.
                    controlPipeReq.Value = (ushort)(string.IsNullOrEmpty(addressStr) ? index + i : index);
                    controlPipeReq.Index = 0;
                    controlPipeReq.Length = (ushort)curCount;

                    status = DataInteraction.USBDevice_ControlPipeRequest(hdevice, ref controlPipeReq, ptrTemp);

                    if (!status)
                    {
                        return new byte[0];
                    }

                    DfuStatus dfuStatus = new DfuStatus();
                    int tryCount = 0;
                    // Polls up to six times; the loop continues while tryCount is at most 5 and
                    // the state is not DfuUpLoad_IDLE.
                    do
                    {
                        GetStatus(hdevice, ref dfuStatus);
                        tryCount++;
                    }
                    while (tryCount <= 5 && dfuStatus.bState != (byte)State.DfuUpLoad_IDLE);

                    // Only DfuError gets CLRSTATUS; every other final state gets ABORT, which
                    // returns the device toward DfuIDLE before the next chunk sets its address.
                    if (dfuStatus.bState == (byte)State.DfuError)
                    {
                        ClearStatus(hdevice);
                    }
                    else
                    {
                        AbortStatus(hdevice);
                    }

                    if (status)
                    {
                        // Copies exactly curCount bytes of this chunk from the reused unmanaged
                        // buffer into tempBytes before they are appended to the result.
                        Marshal.Copy(ptrTemp, tempBytes, 0, curCount);

                        for (int j = 0; j < curCount; j++)
                        {
                            aRByte.Add(tempBytes[j]);
                        }
                    }
                    else
                    {
                        return new byte[0];
                    }
                }

            }
            finally
            {
                Marshal.FreeHGlobal(ptrTemp);
            }

            return aRByte.ToArray();
        }

        /// <summary>
        /// 读取选项字节
        /// </summary>
        /// <param name="hdevice">设备句柄</param>
        /// <returns>读取内容</returns>
        public static byte[] OptionBytesRead(IntPtr hdevice)
        {
            // Picks the option-byte address and length for the selected chip and uploads them. A
            // null DeviceName warns and returns null. A name not in the three cases leaves address
            // empty and length 0, so DfuUpload sends nothing and returns an empty array.
            string address = string.Empty;
            int length = 0;

            if (MainWindowViewModel.DeviceName == null)
            {
                MessageShows.MessageShowsWarn(MainWindow.rm.GetString("Warn1"));
                return null;
            }

            if (MainWindowViewModel.DeviceName.Equals("APM32F407"))
            {
                address = "0x1FFFC000";
                length = 16;
            }
            else if (MainWindowViewModel.DeviceName.Equals("APM32F072"))
            {
                address = "0x1FFFF800";
                length = 16;
            }
            else if (MainWindowViewModel.DeviceName.Equals("APM32L072"))
            {
                address = "0x1FF80000";
                length = 20;
            }

            return DfuUpload(hdevice, address, length);
        }

        /// <summary>
        /// 检查芯片保护状态
        /// </summary>
        public static void CheckReadProtect()
        {
            // Reads the option bytes of the current device first, because that read goes through
            // SetAddress, which may set Protect on the way.
            byte[] readBytes = OptionBytesRead(MainWindowViewModel.Pointer);

            // If the read tripped Protect, the protect event is raised and the option bytes are
            // not examined.
            if (Protect)
            {
                ProtectEvent.Invoke();
                return;
            }

            string resultStr = string.Empty;
            // An empty or null read, or an empty device list, is treated as a lost device:
            // LoseDeviceEvent fires, NoDevice becomes true and an error message is shown.
            if (readBytes == null || readBytes.Length < 1 || MainWindowViewModel.Devices.Count < 1)
            {
                LoseDeviceEvent.Invoke();
                NoDevice = true;
                MessageShows.MessageShowsError(MainWindow.rm.GetString("Error21"));
                return;
            }

            NoDevice = false;

            // The byte checked sits at index 1 for APM32F407 and at index 0 for the other two
            // chips; any other name leaves resultStr empty, which is not "AA" and so counts as
            // protected.
            if (MainWindowViewModel.DeviceName.Equals("APM32F072"))
            {
                resultStr = readBytes[0].ToString("X");
            }
            else if (MainWindowViewModel.DeviceName.Equals("APM32F407"))
            {
                resultStr = readBytes[1].ToString("X");
            }
            else if (MainWindowViewModel.DeviceName.Equals("APM32L072"))
            {
                resultStr = readBytes[0].ToString("X");
            }

            // ToString("X") gives uppercase hex without padding, so only the byte value 0xAA
            // yields "AA" and leaves the chip unprotected.
            if (!resultStr.Equals("AA"))
            {
                ProtectEvent.Invoke();
                Protect = true;
            }
            else
            {
                Protect = false;
            }
        }

        /// <summary>
        /// 更新保护选项字节
        /// </summary>
        /// <param name="hdevice">设备句柄</param>
        /// <param name="bytes">更新内容</param>
        /// <param name="setProtect">是否切换保护状态</param>
        /// <returns>更新结果</returns>
        public static bool OptionBytesUpdate(IntPtr hdevice, byte[] bytes, bool setProtect = false)
        {
            // Writes bytes to the selected chip's option-byte address through DfuDnload in
            // option-byte mode with wValue 2. DfuDnload sends to MainWindowViewModel.Pointer, and
            // with setProtect true it raises the matching event and flips Protect. An unknown
            // DeviceName leaves the address empty, so no address is sent before the write.
            string address = string.Empty;
            if (MainWindowViewModel.DeviceName.Equals("APM32F407"))
            {
                address = "0x1FFFC000";
            }
            else if (MainWindowViewModel.DeviceName.Equals("APM32F072"))
            {
                address = "0x1FFFF800";
            }
            else if (MainWindowViewModel.DeviceName.Equals("APM32L072"))
            {
                address = "0x1FF80000";
            }

            return DfuDnload(address, bytes, true,2,setProtect);
        }

        /// <summary>
        /// 运行应用程序
        /// </summary>
        /// <param name="hdevice">设备句柄</param>
        /// <param name="address">地址</param>
        /// <returns>运行结果</returns>
        public static bool RunProgame(IntPtr hdevice, string address)
        {
            // Optionally sets an address, then sends a zero-length DFU_DNLOAD with wValue 2 and
            // reads the status twice. After that it closes every listed device, clears the
            // selected device in MainWindowViewModel and raises LoseDeviceEvent. It returns false
            // only when the address write or the download request failed.
            DfuStatus dfustatus = new DfuStatus();

            if (!string.IsNullOrEmpty(address))
            {
                // The address must already be hex text.
                byte[] bAddress = GetAddressBytes(address, dnLAddressNum);

                if (!SetAddress(hdevice, bAddress))
                {
                    return false;
                }
            }

            // No data is sent with this request, so the pointer stays zero.
            IntPtr ptrTemp = new IntPtr();
            bool status;
            try
            {

                DataInteraction.CONTROLPIPE_REQ controlPipeReq = new DataInteraction.CONTROLPIPE_REQ();
                controlPipeReq.Function = (byte)DataInteraction.USBD_FUNCTION.USBD_FUNCTION_USB_REQUEST;
                controlPipeReq.Direction = 0;
                controlPipeReq.Request = (byte)Request.DFU_DNLOAD;
                controlPipeReq.Value = 2;
                controlPipeReq.Index = 0;
                controlPipeReq.Length = 0;
                status = DataInteraction.USBDevice_ControlPipeRequest(hdevice, ref controlPipeReq, ptrTemp);

                // The two status reads follow the zero-length download; their results are not
                // checked.
                GetStatus(hdevice, ref dfustatus);
                GetStatus(hdevice, ref dfustatus);

                // Every listed handle is closed and the shared selection is reset, so callers must
                // reconnect before sending any further request.
                foreach (var item in MainWindowViewModel.Devices)
                {
                    DataInteraction.USBDevice_Close(item.Point);
                }

                MainWindowViewModel.Devices.Clear();
                MainWindowViewModel.Pointer = IntPtr.Zero;
                MainWindowViewModel.DeviceName = string.Empty;
                MainWindowViewModel.DeviceString = string.Empty;
                LoseDeviceEvent.Invoke();
            }
            finally
            {
                // Runs even when the request or device cleanup threw, and still uses the hdevice
                // passed in even though its handle was closed above.
                AbortStatus(hdevice);
                Marshal.FreeHGlobal(ptrTemp);
            }

            if (!status)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// DFU_DNLOAD
        /// </summary>
        /// <param name="address">地址</param>
        /// <param name="bytes">DOWNLOAD数据</param>
        /// <param name="isOptionBytes">是否更新选项字节</param>
        /// <param name="wValue">DOWNLOAD区域标志</param>
        /// <param name="setProtect">是否切换保护状态</param>
        /// <returns>DOWNLOAD结果</returns>
        public static bool DfuDnload(string address, byte[] bytes, bool isOptionBytes = false, int wValue = 2,bool setProtect=false)
        {
            // Sends bytes as one DFU_DNLOAD block with wValue as the block number, after an
            // optional SetAddress, all on MainWindowViewModel.Pointer rather than a passed handle.
            // For normal data it polls up to six times for DfuDNLoad_IDLE and returns false if
            // that state is not reached or the request fails. For option bytes it reads the status
            // once and judges only the request result. bytes must be non-null, and its length is
            // sent as the request's ushort length.
            bool result = true;
            bool status;

            if (!string.IsNullOrEmpty(address))
            {
                byte[] bAddress = GetAddressBytes(address, dnLAddressNum);

                if (!SetAddress(MainWindowViewModel.Pointer, bAddress))
                {
                    return false;
                }
            }

            // Checked after SetAddress because that call may have just set Protect; option-byte
            // writes go ahead anyway so protection can be changed.
            if (Protect && !isOptionBytes)
            {
                return false;
            }

            IntPtr ptrTemp = Marshal.AllocHGlobal(bytes.Length);

            try
            {
                Marshal.Copy(bytes, 0, ptrTemp, bytes.Length);

                DfuStatus dfustatus = new DfuStatus();
                DataInteraction.CONTROLPIPE_REQ controlPipeReq = new DataInteraction.CONTROLPIPE_REQ();
                controlPipeReq.Function = (byte)DataInteraction.USBD_FUNCTION.USBD_FUNCTION_USB_REQUEST;
                controlPipeReq.Direction = 0;
                controlPipeReq.Request = (byte)Request.DFU_DNLOAD;
                controlPipeReq.Value = (ushort)wValue;
                controlPipeReq.Index = 0;
                controlPipeReq.Length = (ushort)bytes.Length;
                status = DataInteraction.USBDevice_ControlPipeRequest(MainWindowViewModel.Pointer, ref controlPipeReq, ptrTemp);

                if (!status)
                {
                    result = false;
                }

                int tryCount = 0;
                while (true)
                {
                    GetStatus(MainWindowViewModel.Pointer, ref dfustatus);
                    tryCount++;

                    // Option-byte writes stop after a single status read instead of waiting for
                    // DfuDNLoad_IDLE.
                    if (tryCount > 5 || dfustatus.bState == (byte)State.DfuDNLoad_IDLE || isOptionBytes)
                    {
                        break;
                    }
                }

                if (dfustatus.bState == (byte)State.DfuError)
                {
                    ClearStatus(MainWindowViewModel.Pointer);
                }
                else
                {
                    AbortStatus(MainWindowViewModel.Pointer);
                }

                // For normal data, a final state other than DfuDNLoad_IDLE fails the write even if
                // the request itself succeeded.
                if (dfustatus.bState != (byte)State.DfuDNLoad_IDLE && !isOptionBytes)
                {
                    result = false;
                }
            }
            finally
            {
                // Done in finally, so the event fires and Protect flips whenever toggling was
                // asked for, even if the transfer failed or threw. UnProtectEvent is raised when
                // Protect was true and has a subscriber; otherwise ProtectEvent is raised if it
                // has one.
                if (isOptionBytes&&setProtect)
                {
                    if (UnProtectEvent != null && Protect)
                    {
                        UnProtectEvent.Invoke();
                    }
                    else if (ProtectEvent != null)
                    {
                        ProtectEvent.Invoke();
                    }

                    Protect = !Protect;
                }

                Marshal.FreeHGlobal(ptrTemp);
            }

            return result;
        }

        /// <summary>
        /// CLEAR DFU 状态
        /// </summary>
        /// <param name="hdevice">设备句柄</param>
        /// <returns>CLEAR操作结果</returns>
        public static bool ClearStatus(IntPtr hdevice)
        {
            // Sends DFU_CLRSTATUS without data, then polls up to six times for DfuIDLE. It returns
            // true only when that state is reached, and false at once if the request fails.
            DataInteraction.CONTROLPIPE_REQ controlPipeReq = new DataInteraction.CONTROLPIPE_REQ();
            controlPipeReq.Function = (byte)DataInteraction.USBD_FUNCTION.USBD_FUNCTION_USB_REQUEST;
            controlPipeReq.Direction = 0;
            controlPipeReq.Request = (byte)Request.DFU_CLRSTATUS;
            controlPipeReq.Value = 0;
            controlPipeReq.Index = 0;
            controlPipeReq.Length = 0;
            bool status = DataInteraction.USBDevice_ControlPipeRequest(hdevice, ref controlPipeReq, IntPtr.Zero);

            if (!status)
            {
                return false;
            }

            DfuStatus dfustatus = new DfuStatus();
            int tryCount = 0;
            while (true)
            {
                GetStatus(hdevice, ref dfustatus);
                tryCount++;

                if (tryCount > 5 || dfustatus.bState == (byte)State.DfuIDLE)
                {
                    break;
                }
            }

            if (dfustatus.bState != (byte)State.DfuIDLE)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// ABORT DFU 设置状态
        /// </summary>
        /// <param name="hdevice">设备句柄</param>
        /// <returns>ABORT操作结果</returns>
        public static bool AbortStatus(IntPtr hdevice)
        {
            // Sends DFU_ABORT without data, then polls up to six times for DfuIDLE. It returns
            // true only when that state is reached; a failed request returns false without
            // polling.
            DataInteraction.CONTROLPIPE_REQ controlPipeReq = new DataInteraction.CONTROLPIPE_REQ();
            controlPipeReq.Function = (byte)DataInteraction.USBD_FUNCTION.USBD_FUNCTION_USB_REQUEST;
            controlPipeReq.Direction = 0;
            controlPipeReq.Request = (byte)Request.DFU_ABORT;
            controlPipeReq.Value = 0;
            controlPipeReq.Index = 0;
            controlPipeReq.Length = 0;
            bool status = DataInteraction.USBDevice_ControlPipeRequest(hdevice, ref controlPipeReq, IntPtr.Zero);

            if (!status)
            {
                return false;
            }

            DfuStatus dfustatus = new DfuStatus();
            int tryCount = 0;
            while (true)
            {
                GetStatus(hdevice, ref dfustatus);
                tryCount++;

                if (tryCount > 5 || dfustatus.bState == (byte)State.DfuIDLE)
                {
                    break;
                }
            }

            if (dfustatus.bState != (byte)State.DfuIDLE)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取发送的地址字节
        /// </summary>
        /// <param name="addressStr">地址</param>
        /// <param name="type">命令类型</param>
        /// <returns>地址字节</returns>
        private static byte[] GetAddressBytes(string addressStr, byte type)
        {
            // Builds the set-address payload: it strips any 0x or 0X prefix and left-pads the hex
            // text with zeros to eight digits, so "8000000" becomes "08000000". It converts the
            // text with DataConvert.StrToHexByte, appends the type byte and reverses the list. For
            // converted bytes A, B, C, D the result is type, D, C, B, A.
            int bAddresslength = 8;
            addressStr = addressStr.Replace("0x", "");
            addressStr = addressStr.Replace("0X", "");
            while (addressStr.Length < bAddresslength)
            {
                addressStr = "0" + addressStr;
            }

            DataConvert data = new DataConvert();
            byte[] bAddress = data.StrToHexByte(addressStr);
            List<byte> aRByte = bAddress.ToList();
            aRByte.Add(type);
            // The reversal puts the type byte first and the address bytes after it in reverse
            // order.
            aRByte.Reverse();
            return aRByte.ToArray();
        }

        /// <summary>
        /// 写DFU地址
        /// </summary>
        /// <param name="hdevice">设备句柄</param>
        /// <param name="address">地址字节</param>
        private static bool SetAddress(IntPtr hdevice, byte[] address)
        {
            // Sends the address payload as a DFU_DNLOAD with block number 0 and polls for
            // DfuDNLoad_IDLE. It returns true if the state was reached, if another state was
            // aborted, or if the device answered DfuError with status 11. That last case also sets
            // Protect. Any other DfuError returns false after ClearStatus, and any exception in
            // the sequence returns false.
            DataInteraction.CONTROLPIPE_REQ controlPipeReq = new DataInteraction.CONTROLPIPE_REQ();
            controlPipeReq.Function = (byte)DataInteraction.USBD_FUNCTION.USBD_FUNCTION_USB_REQUEST;
            controlPipeReq.Direction = 0;
            controlPipeReq.Request = (byte)Request.DFU_DNLOAD;
            controlPipeReq.Value = 0;
            controlPipeReq.Index = 0;
            controlPipeReq.Length = (ushort)address.Length;

            IntPtr ptrTemp = Marshal.AllocHGlobal(address.Length);

            bool status = false;

            try
            {
                Marshal.Copy(address, 0, ptrTemp, address.Length);
                try
                {
                    status = DataInteraction.USBDevice_ControlPipeRequest(hdevice, ref controlPipeReq, ptrTemp);
                }
                finally
                {
                    // The payload buffer is freed right after the request, before the status
                    // polling, and is freed even if the request throws.
                    Marshal.FreeHGlobal(ptrTemp);
                }

                DfuStatus dfustatus = new DfuStatus();
                int tryCount = 0;
                while (true)
                {
                    GetStatus(hdevice, ref dfustatus);
                    tryCount++;

                    // A DfuError with status 11 marks the chip protected and stops polling at
                    // once; Protect is only ever set to true here, never cleared.
                    if (dfustatus.bState == (byte)State.DfuError && dfustatus.bStatus == 11)
                    {
                        Protect = true;
                        break;
                    }

                    if (tryCount > 5 || dfustatus.bState == (byte)State.DfuDNLoad_IDLE)
                    {
                        break;
                    }
                }
                if (dfustatus.bState == (byte)State.DfuError)
                {
                    ClearStatus(hdevice);

                    // Status 11 still counts as a successful address write, so callers go on and
                    // then see Protect.
                    if (dfustatus.bStatus != 11)
                    {
                        return false;
                    }
                }
                else
                {
                    AbortStatus(hdevice);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 重新连接设备
        /// </summary>
        public static void ReconnectDevice()
        {
            // Closes every listed handle, waits two seconds, lists the devices again and reselects
            // Pointer as the entry whose DeviceString matches the saved one. If nothing matches,
            // Pointer keeps its old, now closed, value.
            foreach (var item in MainWindowViewModel.Devices)
            {
                DataInteraction.USBDevice_Close(item.Point);
            }

            // The two-second pause comes between closing the handles and listing the devices
            // again.
            Thread.Sleep(2000);
            MainWindowViewModel.Devices.Clear();

            DeviceViewModel model = new DeviceViewModel();

            MainWindowViewModel.Devices = model.GetDevices();

            foreach (var item in MainWindowViewModel.Devices)
            {
                if (item.DeviceString.Equals(MainWindowViewModel.DeviceString))
                {
                    MainWindowViewModel.Pointer = item.Point;
                }
            }
        }

        /// <summary>
        /// 芯片擦除
        /// </summary>
        /// <param name="hdevice">设备句柄</param>
        /// <returns>擦除结果</returns>
        public static bool EraseAll(IntPtr hdevice)
        {
            // Sends the one-byte 0x41 command with no address as a DFU_DNLOAD with block number 0,
            // then polls up to six times for DfuDNLoad_IDLE.
            byte type = 0x41;
            byte[] temp = new byte[] { type };

            DataInteraction.CONTROLPIPE_REQ controlPipeReq = new DataInteraction.CONTROLPIPE_REQ();
            controlPipeReq.Function = (byte)DataInteraction.USBD_FUNCTION.USBD_FUNCTION_USB_REQUEST;
            controlPipeReq.Direction = 0;
            controlPipeReq.Request = (byte)Request.DFU_DNLOAD;
            controlPipeReq.Value = 0;
            controlPipeReq.Index = 0;
            controlPipeReq.Length = 1;
            bool status;

            IntPtr ptrTemp = Marshal.AllocHGlobal(1);
            try
            {
                Marshal.Copy(temp, 0, ptrTemp, 1);
                status = DataInteraction.USBDevice_ControlPipeRequest(hdevice, ref controlPipeReq, ptrTemp);
                DfuStatus dfustatus = new DfuStatus();
                int tryCount = 0;
                while (true)
                {
                    GetStatus(hdevice, ref dfustatus);
                    tryCount++;

                    // Up to six status reads; a state that is neither DfuDNLoad_IDLE nor DfuError
                    // after them still counts as success, and the device is aborted.
                    if (tryCount > 5 || dfustatus.bState == (byte)State.DfuDNLoad_IDLE)
                    {
                        break;
                    }
                }

                if (dfustatus.bState == (byte)State.DfuError)
                {
                    ClearStatus(hdevice);
                    // The device refused the erase, so it fails.
                    status = false;
                }
                else
                {
                    AbortStatus(hdevice);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptrTemp);
            }

            // A failed transfer or a DfuError reached while polling fails the erase.
            if (!status)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// 擦除指定页
        /// </summary>
        /// <param name="hdevice">设备句柄</param>
        /// <param name="address">地址</param>
        /// <returns>擦除结果</returns>
        public static bool Erase(IntPtr hdevice, string address)
        {
            // Builds a payload with 0x41 as the type byte followed by the reversed address bytes,
            // sends it as a DFU_DNLOAD with block number 0 and polls like EraseAll. A failure is
            // logged together with the address, shown with a 0X prefix.
            byte type = 0x41;
            byte[] temp = GetAddressBytes(address, type);

            DataInteraction.CONTROLPIPE_REQ controlPipeReq = new DataInteraction.CONTROLPIPE_REQ();
            controlPipeReq.Function = (byte)DataInteraction.USBD_FUNCTION.USBD_FUNCTION_USB_REQUEST;
            controlPipeReq.Direction = 0;
            controlPipeReq.Request = (byte)Request.DFU_DNLOAD;
            controlPipeReq.Value = 0;
            controlPipeReq.Index = 0;
            controlPipeReq.Length = (ushort)temp.Length;
            bool status;

            IntPtr ptrTemp = Marshal.AllocHGlobal(temp.Length);
            try
            {
                Marshal.Copy(temp, 0, ptrTemp, temp.Length);
                status = DataInteraction.USBDevice_ControlPipeRequest(hdevice, ref controlPipeReq, ptrTemp);

                DfuStatus dfustatus = new DfuStatus();
                int tryCount = 0;
                while (true)
                {
                    GetStatus(hdevice, ref dfustatus);
                    tryCount++;

                    // Up to six status reads; a state that is neither DfuDNLoad_IDLE nor DfuError
                    // after them still counts as success, and the device is aborted.
                    if (tryCount > 5 || dfustatus.bState == (byte)State.DfuDNLoad_IDLE)
                    {
                        break;
                    }
                }

                if (dfustatus.bState == (byte)State.DfuError)
                {
                    ClearStatus(hdevice);
                    // The device refused the erase, so it fails.
                    status = false;
                }
                else
                {
                    AbortStatus(hdevice);
                }

            }
            finally
            {
                Marshal.FreeHGlobal(ptrTemp);
            }

            if (!status)
            {
                // The address is logged in uppercase-prefix form whatever prefix the caller used,
                // for example "0x08000000" is logged as "0X08000000".
                MainWindowViewModel.Logger.Error( MainWindow.rm.GetString("Error13") + ": 0X" + address.Replace("0x", "").Replace("0X", ""));
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// 获取DFU状态
        /// </summary>
        /// <param name="hdevice">设备句柄</param>
        /// <param name="dfustatus">状态结构体</param>
        /// <returns>获取结果</returns>
        public static bool GetStatus(IntPtr hdevice, ref DfuStatus dfustatus)
        {
            // Reads the six-byte DFU_GETSTATUS reply into dfustatus. On a failed request it sleeps
            // 100 ms and returns false without touching dfustatus, so polling loops read the
            // values from the previous call. Callers in this class ignore the return value and
            // rely on that.
            bool status;
            byte[] temp = new byte[6];
            DataInteraction.CONTROLPIPE_REQ controlPipeReq = new DataInteraction.CONTROLPIPE_REQ();
            controlPipeReq.Function = (byte)DataInteraction.USBD_FUNCTION.USBD_FUNCTION_USB_REQUEST;
            controlPipeReq.Direction = 1;
            controlPipeReq.Request = (byte)Request.DFU_GETSTATUS;
            controlPipeReq.Value = 0;
            controlPipeReq.Index = 0;
            controlPipeReq.Length = (ushort)temp.Length;

            IntPtr ptrTemp = Marshal.AllocHGlobal(temp.Length);

            try
            {
                status = DataInteraction.USBDevice_ControlPipeRequest(hdevice, ref controlPipeReq, ptrTemp);
                if (status)
                {
                    Marshal.Copy(ptrTemp, temp, 0, controlPipeReq.Length);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptrTemp);
            }

            if (!status)
            {
                Thread.Sleep(100);
                return false;
            }

            // If the length field no longer equals 6 after the call, the method returns false and
            // leaves dfustatus unchanged.
            if (controlPipeReq.Length != temp.Length)
            {
                return false;
            }

            dfustatus.bStatus = temp[0];
            // bwPollTimeout is three little-endian bytes; bytes 1..3 of 0x10, 0x00, 0x00 give 16.
            dfustatus.bwPollTimeout = (uint)(temp[3] << 16 | temp[2] << 8 | temp[1]);
            dfustatus.bState = temp[4];
            dfustatus.iString = temp[5];

            return true;
        }

        /// <summary>
        /// 事件处理委托
        /// </summary>
        public delegate void Handle();

        /// <summary>
        /// DfuSe 请求结构
        /// </summary>
        public enum Request
        {
            /// <summary>
            /// Request codes sent as the setup packet's bRequest; they follow the DFU class request
            /// numbering.
            /// </summary>
            DFU_DETACH = 0,
            DFU_DNLOAD = 1,
            DFU_UPLOAD = 2,
            DFU_GETSTATUS = 3,
            DFU_CLRSTATUS = 4,
            DFU_GETSTATE = 5,
            DFU_ABORT = 6,
        };

        /// <summary>
        /// 状态
        /// </summary>
        public enum State
        {
            /// <summary>
            /// bState values reported in byte 4 of the GETSTATUS reply, compared as bytes in the
            /// polling loops above.
            /// </summary>
            AppIDLE = 0,
            AppDetach = 1,
            DfuIDLE = 2,
            DfuDNLoad_Sync = 3,
            DfuDnBusy = 4,
            DfuDNLoad_IDLE = 5,
            DfuMANIFEST = 7,
            DfuUpLoad_IDLE = 9,
            DfuError = 10,
        };
    }
}
