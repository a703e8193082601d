/*
 * The encrypted full back-up and the licence: create, inspect and restore through the store,
 * a wrong or short password, and the trial with an invalid key refused.
 */
using ValvoVio.Models;
using ValvoVio.Services;

namespace ValvoVio.Tests;

public class BackupTests
{
    /// <summary>
    /// Makes a password back-up, changes the data, restores the back-up, and checks that the data
    /// returns while the trial marker file stays as it was.
    /// </summary>
    [Fact]
    public void FullBackup_CreateInspectAndRestore_LeavesLicenceAlone()
    {
        var store = TestData.FreshStore();
        _ = new LicenseService();
        // Creating LicenseService writes the trial marker; its content is kept to compare after
        // the restore.
        var trial = File.ReadAllText(Path.Combine(AppPaths.DataDir, ".hktrial"));
        var client = store.AddClient("Anna", "Bakker");
        store.AddSession(new TherapySession { Name = "S", Client = "Anna Bakker", Selections = store.DefaultTemplateSelections() });
        var recording = RecordingService.PathFor(store.Sessions[0].Id);
        // A file at the session's recording path goes into the back-up; it is the one attachment
        // counted in Attachments.
        File.WriteAllText(recording, "wav");
        var path = TestData.OutsidePath("praktijk.hkbackup");

        // A four-character password is refused with ArgumentException; geheim123, with nine
        // characters, passes.
        var error = Assert.Throws<ArgumentException>(() => FullBackupService.Create(store, path, "kort"));
        Assert.StartsWith("Het back-upwachtwoord moet minimaal 8 tekens bevatten.", error.Message);
        var created = FullBackupService.Create(store, path, "geheim123");
        Assert.Equal(1, created.Attachments);

        Assert.True(FullBackupService.RequiresPassword(path));
        // An encrypted back-up cannot be inspected without its password, and a wrong password gets
        // the same message as a damaged file.
        Assert.Contains("versleuteld", Assert.Throws<InvalidDataException>(() => FullBackupService.Inspect(path)).Message);
        Assert.Equal("Het wachtwoord is onjuist of de back-up is beschadigd.",
            Assert.Throws<InvalidDataException>(() => FullBackupService.Inspect(path, "verkeerd!")).Message);
        var inspected = FullBackupService.Inspect(path, "geheim123");
        Assert.Equal((1, 1, 1), (inspected.Sessions, inspected.Clients, inspected.IntakeTemplates));
        Assert.Contains("1 sessies · 1 cliënten", inspected.RestoreMessage);

        // These changes come after the back-up: Restore must undo both deletions, the removed
        // recording and the extra step (17 steps back to 16).
        store.DeleteSession(store.Sessions[0]);
        store.DeleteClient(client);
        File.Delete(recording);
        store.AddStep();

        FullBackupService.Restore(path, "geheim123");
        // The store is reloaded from disk to see the restored data.
        store.ReloadFromDisk();
        Assert.Equal("Anna Bakker", store.Clients.Single().Name);
        Assert.Single(store.Sessions);
        Assert.Equal(16, store.Steps.Count);
        Assert.True(File.Exists(recording));
        Assert.Equal(trial, File.ReadAllText(Path.Combine(AppPaths.DataDir, ".hktrial")));

        // A truncated file fails with InvalidDataException, and the store still holds its one
        // client.
        File.WriteAllText(path, "HKBENC01 te kort");
        Assert.Throws<InvalidDataException>(() => FullBackupService.Restore(path, "geheim123"));
        Assert.Single(store.Clients);
    }

    /// <summary>
    /// A first start begins a seven-day trial with editing allowed, and invalid keys leave it a
    /// trial.
    /// </summary>
    [Fact]
    public void Licence_TrialOnFirstStart_InvalidKeysRefused()
    {
        TestData.FreshStore();
        var licence = new LicenseService();
        Assert.Equal(LicenseState.Trial, licence.State);
        Assert.Equal(7, licence.TrialDaysRemaining);
        Assert.True(licence.CanEdit);
        Assert.Equal("Proefperiode — nog 7 dagen", licence.StatusText);

        // Neither plain text nor a malformed key activates: each gives an error, the state stays
        // Trial and no licence file is written.
        Assert.False(licence.TryActivate("geen sleutel", out var error));
        Assert.Equal("Ongeldige licentiesleutel.", error);
        Assert.False(licence.TryActivate("eyJuYW1lIjoiQSIsImVtYWlsIjoiYUBiLm5sIn0.MEUCIQ", out error));
        Assert.NotEqual("", error);
        Assert.Equal(LicenseState.Trial, licence.State);
        Assert.False(File.Exists(AppPaths.LicenseFile));

        // The trial marker is kept, so a restart continues the same trial.
        Assert.Equal(LicenseState.Trial, new LicenseService().State);
    }
}
