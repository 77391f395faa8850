/*
 * Form that sends a message, a kind and optional contact text through FeedbackService. The second
 * constructor prefills the form for a specific report. In this class, MessageBox is the message
 * text control, not the dialog class.
 */
using System.Windows;
using PriveLix.Services;

namespace PriveLix;

public partial class FeedbackWindow : Window
{
    public FeedbackWindow()
    {
        InitializeComponent();
    }

    public FeedbackWindow(string prefillKind, string prefillMessage, string headline) : this()
    {
        // The kind is chosen by matching each item's Tag text; if no item matches, the selection
        // stays unchanged.
        foreach (System.Windows.Controls.ComboBoxItem item in KindBox.Items)
        {
            if ((item.Tag?.ToString() ?? "") == prefillKind)
            {
                KindBox.SelectedItem = item;
                break;
            }
        }
        MessageBox.Text = prefillMessage;
        HeadingText.Text = headline;
        ContactLabel.Text = "Email (recommended — so we can follow up on this bug)";
        // Puts the caret after the prefilled text so the user can keep typing.
        MessageBox.CaretIndex = prefillMessage.Length;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var message = MessageBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            StatusText.Text = "Please enter a message.";
            return;
        }
        // Falls back to "feedback" when no item is selected or the item has no Tag.
        var kind = (KindBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "feedback";
        var contact = ContactBox.Text.Trim();
        // Disabled while the send is awaited so repeated clicks do not send duplicates.
        SendButton.IsEnabled = false;
        StatusText.Text = "Sending...";
        var ok = await FeedbackService.SendAsync(message, kind, contact);
        if (ok)
        {
            StatusText.Text = "Sent — thank you! You can close this window.";
            // On success the send button stays disabled and the inputs are locked, so the same
            // message cannot be sent again.
            MessageBox.IsEnabled = false;
            ContactBox.IsEnabled = false;
            KindBox.IsEnabled = false;
        }
        else
        {
            StatusText.Text = "Failed to send. Please check your connection and try again.";
            // Re-enabled only on failure so the user can retry with the same text.
            SendButton.IsEnabled = true;
        }
    }
}
