/*
 * Holds a text string and an integer start address as plain settable data.
 */
namespace WpfUsbDfu.Models
{
    public class CheckBoxModel
    {
        public string txt { get; set; }

        public int startAddress { get; set; }
    }
}
