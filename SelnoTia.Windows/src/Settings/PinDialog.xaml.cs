/*
 * Modal PIN prompt for the touch kiosk: the caller shows it as a dialog and, when the result is
 * true, reads EnteredPin, which then holds exactly four characters.
 */
using System.Windows;
using SelnoTia.Windows.Controls;
using SelnoTia.Windows.UI;

namespace SelnoTia.Windows.Settings;

public partial class PinDialog : Window
{
    public string EnteredPin { get; private set; } = "";

    public PinDialog(string prompt)
    {
        InitializeComponent();
        TouchKiosk.ConfigureWindow(this);
        TouchKeyboard.Attach(this);
        PromptText.Text = prompt;
        PinBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        EnteredPin = PinBox.Password;
        // Length is the only check here; on failure the dialog stays open and shows the error text
        // instead of closing.
        if (EnteredPin.Length != 4)
        {
            ErrorText.Text = "PIN musi mieć 4 cyfry";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
