/*
 * The tabs the sidebar can show, one per main area.
 */
namespace ValvoVio.ViewModels;

public enum SidebarTab
{
    Structure,
    Sessions,
    Clients,
    Naslag,
}
