/*
 * Shows a title and message in a window that closes on the first button click; the responded flag
 * ignores any later clicks.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZenbeTro.Dialogs;

public partial class CustomMessageBox : Window
{
    private bool responded;

    public CustomMessageBox(string title, string content)
    {
        InitializeComponent();
        Title = title;
        TextComponent.Text = content;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        if (responded) return;
        responded = true;
        Close();
    }
}
