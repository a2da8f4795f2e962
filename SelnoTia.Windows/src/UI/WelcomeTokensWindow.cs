/*
 * Builds, entirely in code, a borderless, non-resizable popup that announces how many free tokens
 * were granted and closes from its single button. Width is fixed, height follows the content, and
 * the window centers on its owner and stays out of the taskbar. A rounded, bordered panel holds a
 * stacked heading, the token count, an explanatory paragraph and the button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelnoTia.Windows.Controls;

namespace SelnoTia.Windows.UI;

/// <summary>Popup informing that free tokens were granted to the account.</summary>
public sealed class WelcomeTokensWindow : Window
{
    public WelcomeTokensWindow(int count)
    {
        Title = "Tokeny są Twoje";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;

        // The same accent colour is used for this border, the heading text and the button
        // background.
        var panel = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x22)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xB9, 0x23)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(28),
            Margin = new Thickness(12)
        };

        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = "Hurra!", FontSize = 40, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xB9, 0x23)), HorizontalAlignment = HorizontalAlignment.Center });
        // count is inserted unchanged, so count = 5 shows "5" followed by the fixed text, and zero
        // or a negative value would display the same way.
        body.Children.Add(new TextBlock { Text = $"{count} darmowych tokenów", FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 12) });
        body.Children.Add(new TextBlock
        {
            Text = "Są na koncie i czekają na zdjęcia AI. Możesz ich użyć od razu. Subskrypcją i tokenami zarządzasz na stronie — link jest w mailu.",
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 18,
            Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2))
        });

        var ok = new TouchButton
        {
            Content = "Super",
            MinWidth = 180,
            MinHeight = 56,
            Margin = new Thickness(0, 22, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xB9, 0x23)),
            Foreground = new SolidColorBrush(Color.FromRgb(0x12, 0x12, 0x1C))
        };
        // Closing is the button's only action; no DialogResult is set here.
        ok.Click += (_, _) => Close();
        body.Children.Add(ok);

        panel.Child = body;
        Content = panel;
    }
}
