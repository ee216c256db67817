// Stand-in for the Loading control of the Panuon.UI.Silver library, which NuGet does not serve:
// a busy indicator shown while IsRunning is true.
using System.Windows;
using System.Windows.Controls;

namespace Panuon.UI.Silver
{
    public class Loading : Decorator
    {
        public static readonly DependencyProperty IsRunningProperty = DependencyProperty.Register(
            nameof(IsRunning), typeof(bool), typeof(Loading),
            new PropertyMetadata(false, (d, e) => ((Loading)d).Child.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public Loading()
        {
            Child = new ProgressBar { IsIndeterminate = true, MinHeight = 6, Visibility = Visibility.Collapsed };
        }

        public bool IsRunning
        {
            get => (bool)GetValue(IsRunningProperty);
            set => SetValue(IsRunningProperty, value);
        }
    }
}
