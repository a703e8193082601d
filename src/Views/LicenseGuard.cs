/*
 * Decides whether an editing action may go ahead. It passes when no license service is given or
 * editing is allowed. Otherwise it explains read-only mode and offers the license dialog.
 */
namespace ValvoVio.Views;

public static class LicenseGuard
{
    /// Gt door als bewerken is toegestaan. Bij een verlopen proef biedt het een licentie aan.
    public static bool Check(System.Windows.Window owner, Services.LicenseService license)
    {
        if (license == null || license.CanEdit) return true;
        var r = System.Windows.MessageBox.Show(owner,
            "De proefperiode is verlopen. Je kunt je gegevens blijven bekijken en exporteren, " +
            "maar bewerken is vergrendeld.\n\nWil je een licentie invoeren?",
            "Alleen-lezen", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Information);
        if (r == System.Windows.MessageBoxResult.OK)
            new LicenseWindow(license) { Owner = owner }.ShowDialog();
        // Returns false even when the dialog activated a key, so the blocked action is not carried
        // out on this call.
        return false;
    }
}
