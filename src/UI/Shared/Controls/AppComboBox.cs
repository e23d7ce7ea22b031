/*
 * The app's drop-down list. It is a plain ComboBox under its own type, so screens built in XAML
 * and in code share one name for it.
 */
using System.Windows.Controls;

namespace ZalreLia.UI.Shared.Controls;

public class AppComboBox : ComboBox
{
}
