/*
 * Code-behind whose constructor only loads the control's XAML markup.
 */
using System.Windows.Controls;

namespace Branetor.Controls;

public partial class LogoMark : UserControl
{
    public LogoMark() => InitializeComponent();
}
