/*
 * Exercises the device jobs end to end through USBDeviceUtils and the read view models, against
 * the USBDevice library the tests load, which reports three chips. Connect fills
 * MainWindowViewModel's static connection state and restores the chip, so every test that calls it
 * starts from erased, unprotected flash. Handles, the protection flag and events all live in
 * statics, so tests run one at a time and each event subscription is removed in a finally block.
 */
using System;
using System.Linq;
using System.Text;
using WpfUsbDfu.Models;
using WpfUsbDfu.Utils;
using WpfUsbDfu.ViewModels;
using Xunit;

// The device layer keeps its state in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WpfUsbDfu.Tests
{
    /// <summary>
    /// The device jobs, run through USBDeviceUtils and the view models against the device stand-in
    /// in stubs/USBDevice.
    /// </summary>
    public class DeviceJobTests
    {
        /// <summary>
        /// 5000 bytes: 16 readable ASCII bytes give known cells for the row checks, followed by
        /// 4984 bytes of i*7 wrapped to a byte, enough to span several upload chunks.
        /// </summary>
        private static readonly byte[] Pattern =
            Encoding.ASCII.GetBytes("Hello, DFU test!").Concat(Enumerable.Range(0, 4984).Select(i => (byte)(i * 7))).ToArray();

        /// <summary>
        /// Connects as ConnectPage does and brings the chip back to erased and unprotected with the
        /// recovery command the option-byte controls send.
        /// </summary>
        private static Device Connect(string type)
        {
            // Each call searches again and opens fresh handles, replacing the shared list.
            MainWindowViewModel.Devices = new DeviceViewModel().GetDevices();
            Device device = MainWindowViewModel.Devices.Single(d => d.Type == type);
            // Clears a protection flag that an earlier test may have left set.
            USBDeviceUtils.Protect = false;
            MainWindowViewModel.Pointer = device.Point;
            MainWindowViewModel.DeviceName = device.Type;
            MainWindowViewModel.DeviceString = device.DeviceString;
            Assert.True(USBDeviceUtils.DfuDnload(string.Empty, new byte[] { 0x92 }, true, 0));
            return device;
        }

        [Fact]
        public void SearchListsEachChipWithItsHandle()
        {
            var devices = new DeviceViewModel().GetDevices();

            // The types are sorted before comparing, so the test does not depend on enumeration
            // order.
            Assert.Equal(new[] { "APM32F072", "APM32F407", "APM32L072" }, devices.Select(d => d.Type).OrderBy(t => t));
            Assert.All(devices, d => Assert.NotEqual(IntPtr.Zero, d.Point));
            // Distinct descriptor texts matter because reconnecting looks a device up by its text.
            Assert.Equal(3, devices.Select(d => d.DeviceString).Distinct().Count());
        }

        [Fact]
        public void ReadReturnsWhatWasWrittenInChunksAndRows()
        {
            Connect("APM32F407");
            Assert.True(USBDeviceUtils.DfuDnload("0x08000000", Pattern));

            // 5000 bytes: two MaxLength chunks and a short one.
            Assert.Equal(Pattern, USBDeviceUtils.DfuUpload(MainWindowViewModel.Pointer, "0x08000000", Pattern.Length));

            // 0x20 bytes make exactly two rows, at the start address and 0x10 later.
            var rows32 = new Read32BitVM("0x08000000", "0x20").Rows;
            Assert.Equal(new[] { "0x08000000", "0x08000010" }, rows32.Select(r => r.Address));
            // The bytes of "Hell", 48 65 6C 6C, read as one little-endian word.
            Assert.Equal("6C6C6548", rows32[0].Data0);
            Assert.Equal("Hello, DFU test!", rows32[0].ASSCII);
            // DataC of the second row covers offsets 0x1C to 0x1F, so the expected text reverses
            // those four bytes.
            Assert.Equal(string.Concat(Pattern.Skip(0x1C).Take(4).Reverse().Select(b => b.ToString("X2"))), rows32[1].DataC);

            var row16 = Assert.Single(new Read16BitVM("0x08000000", "0x10").Rows);
            // "He" becomes 6548, and DataE, at offset 14 holding "t!", becomes 2174.
            Assert.Equal("6548", row16.Data0);
            Assert.Equal("2174", row16.DataE);

            var row8 = Assert.Single(new Read8BitVM("0x08000000", "0x10", false).Rows);
            // Single bytes keep memory order: 'H' is 48, and offset 15, '!', is 21.
            Assert.Equal("48", row8.Data0);
            Assert.Equal("21", row8.DataF);
        }

        [Fact]
        public void SaveTakesTheBytesOfTheRange()
        {
            Connect("APM32F072");
            // 0x100 bytes are written so that the range read below, 0x10 to 0x34, lies wholly
            // inside known data.
            Assert.True(USBDeviceUtils.DfuDnload("0x08000000", Pattern.Take(0x100).ToArray()));

            // onlyDatas skips row building, so Rows stays empty while Datas holds the 37 bytes.
            var vm = new Read8BitVM("0x08000010", "0x25", true);

            Assert.Equal(Pattern.Skip(0x10).Take(0x25), vm.Datas);
            Assert.Empty(vm.Rows);
        }

        [Fact]
        public void MassEraseLeavesFlashErased()
        {
            Connect("APM32L072");
            Assert.True(USBDeviceUtils.DfuDnload("0x08000000", Pattern.Take(0x200).ToArray()));

            Assert.True(USBDeviceUtils.EraseAll(MainWindowViewModel.Pointer));

            // After the mass erase, every byte of the 0x200 written earlier reads back as 0xFF.
            Assert.All(USBDeviceUtils.DfuUpload(MainWindowViewModel.Pointer, "0x08000000", 0x200), b => Assert.Equal(0xFF, b));
        }

        /// <summary>
        /// Each row gives a chip, the address its option bytes are read back from, how many bytes
        /// there are, and which byte is set to 0xAA before writing.
        /// </summary>
        [Theory]
        [InlineData("APM32F072", "0x1FFFF800", 16, 0)]
        [InlineData("APM32F407", "0x1FFFC000", 16, 1)]
        [InlineData("APM32L072", "0x1FF80000", 20, 0)]
        public void OptionBytesAreWrittenAtTheChipsAddress(string type, string address, int length, int rdpIndex)
        {
            Connect(type);
            // Values counting up from 0x30 make every position distinct, so a shifted or dropped
            // byte fails the comparison.
            byte[] optionBytes = Enumerable.Range(0x30, length).Select(i => (byte)i).ToArray();
            optionBytes[rdpIndex] = 0xAA;

            Assert.True(USBDeviceUtils.OptionBytesUpdate(MainWindowViewModel.Pointer, optionBytes));

            Assert.Equal(optionBytes, USBDeviceUtils.DfuUpload(MainWindowViewModel.Pointer, address, length));
        }

        [Fact]
        public void ProtectedChipRefusesUntilRecovered()
        {
            Connect("APM32F072");
            byte[] protect = { 0xBB, 0x44, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00 };
            Assert.True(USBDeviceUtils.OptionBytesUpdate(MainWindowViewModel.Pointer, protect, true));
            // As after a reconnect: the flag comes from the chip again.
            USBDeviceUtils.Protect = false;

            // A protected chip answers reads with an empty array and sets the shared flag, which
            // the next asserts rely on.
            Assert.Empty(USBDeviceUtils.DfuUpload(MainWindowViewModel.Pointer, "0x08000000", 16));
            Assert.True(USBDeviceUtils.Protect);
            // An empty read gives a view model with no rows.
            Assert.Empty(new Read32BitVM("0x08000000", "0x10").Rows);
            Assert.False(USBDeviceUtils.DfuDnload("0x08000000", new byte[16]));
            Assert.False(USBDeviceUtils.EraseAll(MainWindowViewModel.Pointer));

            int unprotected = 0;
            USBDeviceUtils.Handle onUnprotect = () => unprotected++;
            USBDeviceUtils.UnProtectEvent += onUnprotect;
            try
            {
                // Sent with the extra true argument, the recovery command raises UnProtectEvent
                // once, clears the flag and leaves the flash erased.
                Assert.True(USBDeviceUtils.DfuDnload(string.Empty, new byte[] { 0x92 }, true, 0, true));
            }
            finally
            {
                USBDeviceUtils.UnProtectEvent -= onUnprotect;
            }

            Assert.Equal(1, unprotected);
            Assert.False(USBDeviceUtils.Protect);
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 16), USBDeviceUtils.DfuUpload(MainWindowViewModel.Pointer, "0x08000000", 16));
        }

        [Fact]
        public void AddressOutsideTheChipFailsWithoutProtection()
        {
            Connect("APM32F072");

            // F072 flash ends at 0x0801FFFF.
            Assert.Empty(USBDeviceUtils.DfuUpload(MainWindowViewModel.Pointer, "0x08020000", 16));
            Assert.False(USBDeviceUtils.Protect);
            Assert.False(USBDeviceUtils.DfuDnload("0x08020000", new byte[16]));
        }

        [Fact]
        public void ReconnectFindsTheSameDevice()
        {
            Device device = Connect("APM32L072");

            // Reconnecting opens a new handle for the device with the same descriptor text, so the
            // pointer changes but still maps to the L072 in the refreshed list and can read.
            USBDeviceUtils.ReconnectDevice();

            Assert.NotEqual(device.Point, MainWindowViewModel.Pointer);
            Assert.Equal("APM32L072", MainWindowViewModel.Devices.Single(d => d.Point == MainWindowViewModel.Pointer).Type);
            Assert.Equal(16, USBDeviceUtils.DfuUpload(MainWindowViewModel.Pointer, "0x08000000", 16).Length);
        }

        [Fact]
        public void RunApplicationDropsTheConnection()
        {
            Connect("APM32F072");
            int lost = 0;
            USBDeviceUtils.Handle onLost = () => lost++;
            USBDeviceUtils.LoseDeviceEvent += onLost;
            try
            {
                // Starting the application raises LoseDeviceEvent once and clears both the device
                // list and the pointer.
                Assert.True(USBDeviceUtils.RunProgame(MainWindowViewModel.Pointer, "0x08000000"));
            }
            finally
            {
                USBDeviceUtils.LoseDeviceEvent -= onLost;
            }

            Assert.Equal(1, lost);
            Assert.Empty(MainWindowViewModel.Devices);
            Assert.Equal(IntPtr.Zero, MainWindowViewModel.Pointer);
        }
    }
}
