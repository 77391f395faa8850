/*
 * Shows a Free-versus-Pro comparison built in code from a static table into a three-column grid,
 * and lets the user open checkout in the browser, activate a key or deactivate. The constructor
 * fills the optional note, the price lines and the table, then calls RefreshLicenseState, which
 * shows either the buy and key-entry panels or the deactivate panel depending on
 * LicenseService.IsPro. Activate and deactivate await LicenseService, display its message, and
 * refresh the panels only when it reports success.
 */
using System.Diagnostics;
using System.Windows;
using PriveLix.Services;

namespace PriveLix;

/// <summary>Free-vs-Pro feature table plus (when not yet Pro) the purchase + activation flow.</summary>
public partial class UpgradeWindow : Window
{
    /// <summary>Which feature surface opened this — recorded on upsell telemetry (null = opened directly).</summary>
    private readonly string? _surface;

    public UpgradeWindow(string? surface = null, string? note = null)
    {
        InitializeComponent();
        _surface = surface;
        // The note stays hidden unless a non-empty note is passed in.
        if (!string.IsNullOrEmpty(note))
        {
            NoteText.Text = note;
            NoteText.Visibility = Visibility.Visible;
        }
        PriceText.Text = "$14.99 one-time";
        PriceSubText.Text = "Launch price $9.99 for the first 2 weeks · One license activates up to 3 PCs";
        BuildFeatureTable();
        RefreshLicenseState();
    }

    /// <summary>
    /// Each tuple becomes one grid row: the feature name, the Free column text and the Pro column
    /// text.
    /// </summary>
    private static readonly (string Feature, string Free, string Pro)[] FeatureTable =
    {
        ("One-click preset stretch modes + GPU full-panel scaling", "✔", "✔"),
        ("Hotkey revert, tray, update check", "✔", "✔"),
        ("Custom resolutions", "1 active", "Unlimited saved"),
        ("Auto mode: apply on game launch, revert on exit", "—", "✔"),
        ("Per-game profiles (auto-applied per detected game)", "—", "✔"),
        ("Multi-monitor: choose target display (1.3.x)", "—", "✔"),
        ("Priority support + early builds", "—", "✔"),
    };

    private void BuildFeatureTable()
    {
        // Header row.
        FeatureGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        // The header occupies grid row 0, so table entry i goes to grid row i + 1; the first
        // header cell is blank above the feature column.
        AddCell(HeaderBlock(""), 0, 0);
        AddCell(HeaderBlock("Free"), 0, 1);
        AddCell(HeaderBlock("Pro", gradient: true), 0, 2);

        for (var i = 0; i < FeatureTable.Length; i++)
        {
            // A row definition is added for each entry before its cells, since a Grid places cells
            // whose row index has no definition into its last row.
            FeatureGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            var (feature, free, pro) = FeatureTable[i];
            AddCell(CellBlock(feature, muted: false, left: true), i + 1, 0);
            AddCell(CellBlock(free, muted: true, left: false), i + 1, 1);
            AddCell(CellBlock(pro, muted: false, left: false, accent: true), i + 1, 2);
        }
    }

    private void AddCell(System.Windows.Controls.TextBlock tb, int row, int col)
    {
        System.Windows.Controls.Grid.SetRow(tb, row);
        System.Windows.Controls.Grid.SetColumn(tb, col);
        FeatureGrid.Children.Add(tb);
    }

    /// <summary>
    /// The gradient flag marks the Pro header, which is larger, bold and drawn with
    /// ProGradientBrush; the other headers use MutedBrush, and FindResource throws if either key is
    /// missing.
    /// </summary>
    private System.Windows.Controls.TextBlock HeaderBlock(string text, bool gradient = false)
    {
        return new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = gradient ? 13 : 11,
            FontWeight = gradient ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource(gradient ? "ProGradientBrush" : "MutedBrush"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6),
        };
    }

    private System.Windows.Controls.TextBlock CellBlock(string text, bool muted, bool left, bool accent = false)
    {
        return new System.Windows.Controls.TextBlock
        {
            Text = text,
            Foreground = (System.Windows.Media.Brush)FindResource(accent ? "AccentBrush" : muted ? "MutedBrush" : "TextBrush"),
            FontSize = 12,
            HorizontalAlignment = left ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, left ? 10 : 0, 3),
            TextWrapping = TextWrapping.Wrap,
        };
    }

    private void RefreshLicenseState()
    {
        if (LicenseService.IsPro)
        {
            // The activation date is shown only when LicenseService has one.
            var when = LicenseService.ActivatedUtc is { } t ? $" since {t:yyyy-MM-dd}" : "";
            StatusLine.Text = $"Pro — active{when}. Thank you!";
            BuyPanel.Visibility = Visibility.Collapsed;
            KeyEntryPanel.Visibility = Visibility.Collapsed;
            DeactivatePanel.Visibility = Visibility.Visible;
        }
        else
        {
            StatusLine.Text = "Current plan: Free";
            BuyPanel.Visibility = Visibility.Visible;
            KeyEntryPanel.Visibility = Visibility.Visible;
            DeactivatePanel.Visibility = Visibility.Collapsed;
        }
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        // Telemetry is sent only when a feature surface opened the window.
        if (_surface is not null) TelemetryService.Track("stretch_pro_upsell_clicked", new { surface = _surface });
        // Stripe Payment Link — opens in the default browser.
        const string checkoutUrl = "https://buy.stripe.com/PAYMENT_LINK_ID";
        // UseShellExecute lets the shell open the link in the default browser; any failure shows a
        // fallback message instead of throwing.
        try { Process.Start(new ProcessStartInfo(checkoutUrl) { UseShellExecute = true }); }
        catch { StatusText.Text = "Could not open the browser — visit shop.example/stretch instead."; }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the call is awaited, so a second click cannot start
        // another activation; it is re-enabled once the call returns.
        ActivateButton.IsEnabled = false;
        StatusText.Text = "Activating…";
        var (ok, msg) = await LicenseService.ActivateAsync(KeyBox.Text);
        StatusText.Text = msg;
        ActivateButton.IsEnabled = true;
        if (ok) RefreshLicenseState();
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // Any answer but OK returns before any state changes.
        if (MessageBox.Show(
                "Deactivate PriveLix Pro on this PC? The activation seat becomes free for another machine; " +
                "you can re-enter the key here any time.",
                "Deactivate license", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        DeactivateButton.IsEnabled = false;
        StatusText.Text = "Deactivating…";
        var (ok, msg) = await LicenseService.DeactivateAsync();
        StatusText.Text = msg;
        DeactivateButton.IsEnabled = true;
        // The panels switch back to the Free layout only when deactivation succeeded.
        if (ok) RefreshLicenseState();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
