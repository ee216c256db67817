/*
 * Shapes one grid row with an Address cell, sixteen data cells headed 0 through F (one per offset)
 * and an ASSCII cell, all held as strings. DisplayName sets each header, and ColumnWidth gives
 * each column a star weight relative to the others. ReadOnlyColumn is on every property, so no
 * column in this row type is marked editable.
 */
using Panuon.UI.Silver.Core;


namespace WpfUsbDfu.Models
{
    public class Read8Model
    {
        /// <summary>
        /// At 2.8* the Address column gets 2.8 times the width of one data column, compared with
        /// 1.5* for Address in Read16Model and Read32Model.
        /// </summary>
        [System.ComponentModel.DisplayName("Address")]
        [ReadOnlyColumn]
        [ColumnWidth("2.8*")]
        public string Address { get; set; }

        /// <summary>
        /// Data0 through DataF follow one pattern, each named after its header digit, so filling a
        /// row in offset order puts the value for offset N into DataN, shown under header N.
        /// </summary>
        [System.ComponentModel.DisplayName("0")]
        [ReadOnlyColumn]
        [ColumnWidth("*")]
        public string Data0 { get; set; }

        [System.ComponentModel.DisplayName("1")]
        [ReadOnlyColumn]
        [ColumnWidth("*")]
        public string Data1 { get; set; }

        [System.ComponentModel.DisplayName("2")]
        [ReadOnlyColumn]
        [ColumnWidth("*")]
        public string Data2 { get; set; }

        [System.ComponentModel.DisplayName("3")]
        [ReadOnlyColumn]
        [ColumnWidth("*")]
        public string Data3 { get; set; }

        [System.ComponentModel.DisplayName("4")]
        [ReadOnlyColumn]
        [ColumnWidth("*")]
        public string Data4 { get; set; }

        [System.ComponentModel.DisplayName("5")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data5 { get; set; }

        [System.ComponentModel.DisplayName("6")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data6 { get; set; }

        [System.ComponentModel.DisplayName("7")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data7 { get; set; }

        [System.ComponentModel.DisplayName("8")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data8 { get; set; }

        [System.ComponentModel.DisplayName("9")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data9 { get; set; }

        [System.ComponentModel.DisplayName("A")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataA { get; set; }

        [System.ComponentModel.DisplayName("B")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataB { get; set; }

        [System.ComponentModel.DisplayName("C")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataC { get; set; }

        [System.ComponentModel.DisplayName("D")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataD { get; set; }

        [System.ComponentModel.DisplayName("E")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataE { get; set; }

        [System.ComponentModel.DisplayName("F")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataF { get; set; }

        /// <summary>
        /// With Address at 2.8 and sixteen data columns at 1 each, the weights sum to 21.1, so this
        /// 2.3* column gets about 11 percent of the row width.
        /// </summary>
        [System.ComponentModel.DisplayName("ASSCII")]
        [ColumnWidth("2.3*")]
        [ReadOnlyColumn]
        public string ASSCII { get; set; }
    }
}
