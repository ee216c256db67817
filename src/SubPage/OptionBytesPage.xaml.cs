/*
 * Shows the option-byte editor for the connected device. Its constructor puts a user control,
 * chosen by exact device name, into ContentControl, and each of three known names gets its own
 * control. Any other name brings a warning and leaves the content empty. With no connection, an
 * error is shown and nothing is loaded.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using WpfUsbDfu.Utils;
using WpfUsbDfu.ViewModels;
using WpfUsbDfu.Controls;

namespace WpfUsbDfu.SubPage
{
    /// <summary>
    /// OptionBytesPage.xaml 的交互逻辑
    /// </summary>
    public partial class OptionBytesPage : Page
    {
        public OptionBytesPage()
        {
            InitializeComponent();

            if (MainWindowViewModel.Pointer == IntPtr.Zero || MainWindowViewModel.DeviceName == null)
            {
                MessageShows.MessageShowsError(MainWindow.rm.GetString("DeviceError1"));
                return;
            }
            // string.Equals compares ordinally and case-sensitively, so the name must match
            // exactly to get a control.
            if (!MainWindowViewModel.DeviceName.Equals("APM32F072") &&
                !MainWindowViewModel.DeviceName.Equals("APM32F407")&&
                !MainWindowViewModel.DeviceName.Equals("APM32L072"))
            {
                MessageShows.MessageShowsWarn(MainWindow.rm.GetString("Warn5"));
            }
            else if (MainWindowViewModel.DeviceName.Equals("APM32F072"))
            {
                ContentControl.Content = new OB072UserControl();
            }
            else if (MainWindowViewModel.DeviceName.Equals("APM32F407"))
            {
                ContentControl.Content = new OB407UserControl();
            }
            else if (MainWindowViewModel.DeviceName.Equals("APM32L072"))
            {
                ContentControl.Content = new OBL072UserControl();
            }
        }
    }
}
