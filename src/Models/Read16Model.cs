/*
 * Describes one row of a grid, with attributes from Panuon.UI.Silver.Core and
 * System.ComponentModel setting each column's header, relative width and editability. A row has an
 * Address cell, eight data cells and an ASSCII cell, all held as strings, so any number formatting
 * happens before values are assigned.
 */
using Panuon.UI.Silver.Core;


namespace WpfUsbDfu.Models
{
    public class Read16Model
    {
        [System.ComponentModel.DisplayName("Address")]
        [ReadOnlyColumn]
        [ColumnWidth("1.5*")]
        public string Address { get; set; }

        /// <summary>
        /// The data headers run 0 to E in steps of two, so the eight cells cover offsets 0 through
        /// F, and each one is marked ReadOnlyColumn.
        /// </summary>
        [System.ComponentModel.DisplayName("0")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data0 { get; set; }

        [System.ComponentModel.DisplayName("2")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data2 { get; set; }

        [System.ComponentModel.DisplayName("4")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data4 { get; set; }

        [System.ComponentModel.DisplayName("6")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data6 { get; set; }

        [System.ComponentModel.DisplayName("8")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data8 { get; set; }

        [System.ComponentModel.DisplayName("A")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataA { get; set; }

        [System.ComponentModel.DisplayName("C")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataC { get; set; }

        [System.ComponentModel.DisplayName("E")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataE { get; set; }

        [System.ComponentModel.DisplayName("ASSCII")]
        [ColumnWidth("1.6*")]
        [ReadOnlyColumn]
        public string ASSCII { get; set; }
    }
}
