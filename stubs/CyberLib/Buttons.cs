// Stand-in for the maker's WPF control library: the button kinds the pages use, as plain buttons.
using System.Windows.Controls;

namespace CyberLib
{
    public class RaisedButton : Button
    {
    }

    public class FlatButton : Button
    {
    }

    public class IconButton : Button
    {
    }

    public class RoundButton : Button
    {
    }
}
