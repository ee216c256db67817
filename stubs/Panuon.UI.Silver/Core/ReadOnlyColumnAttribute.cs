// Stand-in for the Panuon.UI.Silver library: marks a property whose auto-generated DataGrid
// column is read-only (see DataGridAttributes).
using System;

namespace Panuon.UI.Silver.Core
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ReadOnlyColumnAttribute : Attribute
    {
    }
}
