/*
 * The three states a licence can be in: trial, licensed or expired.
 */
namespace ValvoVio.Services;

public enum LicenseState
{
    Trial,
    Licensed,
    Expired,
}
