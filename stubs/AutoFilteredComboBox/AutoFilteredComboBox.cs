// Compile stand-in for AutoFilteredComboBox (namespace com.blogspot.dotdotnet), a third-party ComboBox
// subclass that filters its items as the user types. 004's XAML names it by clr-namespace without an
// assembly, so this file is compiled into 004's assembly (linked from its csproj). Called members
// only: all of them (ItemsSource, SelectedIndex, IsDropDownOpen, IsEditable, DisplayMemberPath) come
// from the real WPF ComboBox; the stand-in does no filtering. Not the original author's code.
using System.Windows.Controls;

namespace com.blogspot.dotdotnet
{
    public class AutoFilteredComboBox : ComboBox
    {
    }
}
