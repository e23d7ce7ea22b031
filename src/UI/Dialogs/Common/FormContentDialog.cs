/*
 * Base of the app's form dialogs, shown inside a window's ContentDialogHost. A subclass is not
 * styled by the application's implicit ContentDialog style (implicit styles match the exact type),
 * so the form takes that style by reference here.
 */
using Wpf.Ui.Controls;

namespace ZalreLia.UI.Dialogs.Common;

public class FormContentDialog : ContentDialog
{
    public FormContentDialog()
    {
        SetResourceReference(StyleProperty, typeof(ContentDialog));
    }
}
