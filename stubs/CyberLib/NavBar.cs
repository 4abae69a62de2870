// Stand-in for the maker's WPF control library: the top bar of a page, a back button bound to the
// page's BackCommand (shown unless its ShowBack is false) and a title bound to its Title.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CyberLib
{
    public class NavBar : DockPanel
    {
        public NavBar()
        {
            var back = new Button { Content = "<", Margin = new Thickness(4), Padding = new Thickness(8, 0, 8, 0) };
            back.SetBinding(Button.CommandProperty, new Binding("BackCommand"));
            back.SetBinding(UIElement.VisibilityProperty, new Binding("ShowBack") { Converter = new BooleanToVisibilityConverter(), FallbackValue = Visibility.Visible });
            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold };
            title.SetBinding(TextBlock.TextProperty, new Binding("Title"));
            Children.Add(back);
            Children.Add(title);
        }
    }
}
