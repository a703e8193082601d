/*
 * Modal dialog that shows the license state from the service. The constructor fills the status
 * line. With an active license it swaps the purchase and key-entry controls for a box of licensee
 * details. Otherwise Activate hands the typed key to the service and closes the dialog on success.
 */
using System.Windows;
namespace ValvoVio.Views;

/// Dialoog: licentiestatus tonen en/of een licentiesleutel activeren.
public partial class LicenseWindow : Window
{
    private readonly Services.LicenseService _license;
    private const string PurchaseUrl = "https://purchase.example/melmeren";

    public LicenseWindow(Services.LicenseService license)
    {
        InitializeComponent();
        _license = license;
        StatusText.Text = license.StatusText;
        if (license.IsLicensed)
        {
            var lines = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(license.LicenseeName)) lines.Add($"Naam: {license.LicenseeName}");
            if (!string.IsNullOrWhiteSpace(license.LicenseeEmail)) lines.Add($"E-mail: {license.LicenseeEmail}");
            // A blank expiry is shown as an unlimited license rather than as a date.
            lines.Add(string.IsNullOrWhiteSpace(license.LicenseExpiry) ? "Type: onbeperkte licentie" : $"Geldig tot: {license.LicenseExpiry}");
            DetailsText.Text = string.Join("\n", lines);
            DetailsBox.Visibility = System.Windows.Visibility.Visible;
            PurchasePanel.Visibility = System.Windows.Visibility.Collapsed;   // niets te kopen bij een actieve licentie
            ActivateButton.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is required for a URL to open in the default browser, since .NET
            // otherwise treats the string as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PurchaseUrl)
            {
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // On failure the dialog stays open and shows the service's message, so the key can be
        // corrected and retried. Setting DialogResult closes it and makes ShowDialog return true.
        if (_license.TryActivate(KeyBox.Text, out var message))
        {
            MessageBox.Show(this, "Bedankt! De licentie is geactiveerd.", "Licentie",
                MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        else MessageBox.Show(this, message, "Licentie", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
