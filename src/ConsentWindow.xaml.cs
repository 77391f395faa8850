/*
 * Modal consent dialog whose DialogResult is true on Accept and false on Decline.
 */
using System.Windows;

namespace PriveLix;

public partial class ConsentWindow : Window
{
    public ConsentWindow()
    {
        InitializeComponent();
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
