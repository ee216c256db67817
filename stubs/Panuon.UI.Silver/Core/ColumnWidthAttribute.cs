// Stand-in for the Panuon.UI.Silver library: the width, such as "*" or "1.5*", of a property's
// auto-generated DataGrid column (see DataGridAttributes).
using System;

namespace Panuon.UI.Silver.Core
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnWidthAttribute : Attribute
    {
        public ColumnWidthAttribute(string width)
        {
            Width = width;
        }

        public string Width { get; }
    }
}
