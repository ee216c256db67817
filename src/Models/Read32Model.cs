/*
 * Shapes one grid row as strings: an Address cell, four data cells headed 0, 4, 8 and C, and an
 * ASSCII cell.
 */
using Panuon.UI.Silver.Core;

namespace WpfUsbDfu.Models
{
    public class Read32Model
    {
        [System.ComponentModel.DisplayName("Address")]
        [ReadOnlyColumn]
        [ColumnWidth("1.5*")]
        public string Address { get; set; }

        /// <summary>
        /// Unlike Address and ASSCII, none of the four data properties carries a ReadOnlyColumn
        /// attribute.
        /// </summary>
        [System.ComponentModel.DisplayName("0")]
        [ColumnWidth("*")]
        public string Data0 { get; set; }

        [System.ComponentModel.DisplayName("4")]
        [ColumnWidth("*")]
        public string Data4 { get; set; }

        [System.ComponentModel.DisplayName("8")]
        [ColumnWidth("*")]
        public string Data8 { get; set; }

        [System.ComponentModel.DisplayName("C")]
        [ColumnWidth("*")]
        public string DataC { get; set; }

        [System.ComponentModel.DisplayName("ASSCII")]
        [ColumnWidth("1.5*")]
        [ReadOnlyColumn]
        public string ASSCII { get; set; }
    }
}
