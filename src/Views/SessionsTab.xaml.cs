/*
 * The Sessies tab: the filtered session list, each row with its title and status.
 */
using System.Windows.Controls;

namespace ValvoVio.Views;

public partial class SessionsTab : UserControl
{
    public SessionsTab()
    {
        InitializeComponent();
    }
}
