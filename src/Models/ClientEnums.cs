/*
 * Gives Dutch labels for client enums: trajectory status names and pronoun forms. Any pronoun
 * other than masculine or feminine gets the neutral forms.
 */
using System;

namespace ValvoVio.Models;

public static class ClientTrajectoryStatusExtensions
{
    /// <summary>
    /// A status without a mapping falls back to its enum member name.
    /// </summary>
    public static string Label(this ClientTrajectoryStatus status) => status switch
    {
        ClientTrajectoryStatus.Active => "Actief",
        ClientTrajectoryStatus.Paused => "Gepauzeerd",
        ClientTrajectoryStatus.Completed => "Afgerond",
        _ => status.ToString(),
    };
}

public static class ClientPronounExtensions
{
    public static string Subject(this ClientPronoun p) => p switch
    {
        ClientPronoun.Masculine => "hij",
        ClientPronoun.Feminine => "zij",
        _ => "hen",
    };

    public static string ObjectForm(this ClientPronoun p) => p switch
    {
        ClientPronoun.Masculine => "hem",
        ClientPronoun.Feminine => "haar",
        _ => "hen",
    };

    public static string Possessive(this ClientPronoun p) => p switch
    {
        ClientPronoun.Masculine => "zijn",
        ClientPronoun.Feminine => "haar",
        _ => "hun",
    };

    /// <summary>
    /// Capitalizes the subject form, so hij becomes Hij. Cap returns an empty string unchanged.
    /// </summary>
    public static string PickerLabel(this ClientPronoun p) => Cap(p.Subject());

    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];
}
