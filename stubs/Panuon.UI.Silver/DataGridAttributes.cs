// Stand-in for the Panuon.UI.Silver library: the DataGrid style in Control.xaml turns this on, so
// each auto-generated column takes its header from the property's DisplayName, its width from
// ColumnWidth and is read-only under ReadOnlyColumn.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Panuon.UI.Silver.Core;

namespace Panuon.UI.Silver
{
    public static class DataGridAttributes
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(DataGridAttributes), new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

        public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGrid grid = (DataGrid)d;
            grid.AutoGeneratingColumn -= OnAutoGeneratingColumn;
            if ((bool)e.NewValue)
            {
                grid.AutoGeneratingColumn += OnAutoGeneratingColumn;
            }
        }

        private static void OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (!(e.PropertyDescriptor is PropertyDescriptor property))
            {
                return;
            }

            e.Column.Header = property.DisplayName;
            if (property.Attributes[typeof(ColumnWidthAttribute)] is ColumnWidthAttribute width)
            {
                e.Column.Width = (DataGridLength)new DataGridLengthConverter().ConvertFromInvariantString(width.Width);
            }

            if (property.Attributes[typeof(ReadOnlyColumnAttribute)] != null)
            {
                e.Column.IsReadOnly = true;
            }
        }
    }
}
