/*
 * Sessions as the builder, the run and the report handle them: client links, frozen snapshots,
 * lifecycle and run timing, the generated script with personalization, run steps, outline and
 * technique names, refreshing an old session, and the client dossier.
 */
using ValvoVio.Models;
using ValvoVio.Services;
using ValvoVio.ViewModels;

namespace ValvoVio.Tests;

/// <summary>
/// Each test starts from TestData.FreshStore and then reads a new AppStore, so its asserts check
/// what reached the data files and not only the objects in memory.
/// </summary>
public class SessionTests
{
    /// <summary>
    /// Finds the default step by its Dutch name; Single throws if no step, or more than one, has
    /// that name. The first test's asserts expect this step at index 5 of store.Steps.
    /// </summary>
    private static Step Induction(AppStore store) => store.Steps.Single(s => s.Name == "Inductie");

    [Fact]
    public void Builder_NewSessionForPresetClient_ValidatesBuildsAndSaves()
    {
        var store = TestData.FreshStore();
        var client = store.AddClient("Anna", "de Vries");
        // The null session argument makes a new session, and the client record is linked from the
        // start.
        var builder = new SessionBuilderViewModel(store.Steps, null, client);
        // A new session starts like the default structure: every step ticked.
        Assert.All(builder.Steps, row => Assert.True(row.IsSelected));
        Assert.Equal("Anna de Vries", builder.ClientDisplay);
        // Validation checks the name before the steps, so with every step ticked the first error
        // is the missing name.
        Assert.False(builder.Validate(out var error));
        Assert.Equal("Geef de sessie een naam.", error);

        // The spaces are kept here. The asserts after saving show the name trimmed to "Eerste
        // sessie".
        builder.Name = " Eerste sessie ";
        foreach (var row in builder.Steps) row.IsSelected = false;
        Assert.False(builder.Validate(out error));
        Assert.Equal("Selecteer minstens één stap.", error);

        // The structure holds only default selections 0 and 5. Applying it replaces the ticks, so
        // the saved snapshot holds exactly those two steps.
        var template = store.CreateTemplate("Kort", [store.DefaultTemplateSelections()[0], store.DefaultTemplateSelections()[5]]);
        builder.ApplyTemplate(template);
        // This ticks the third option of step 5, the induction step. The saved selection then
        // lists only that one option id.
        builder.Steps[5].Substeps[2].IsSelected = true;
        Assert.True(builder.Validate(out _));
        var session = store.AddSession(builder.Build());

        // A new AppStore reads the sessions file, and Single shows exactly one session was
        // written.
        var saved = new AppStore().Sessions.Single();
        Assert.Equal("Eerste sessie", saved.Name);
        Assert.Equal(client.Id, saved.ClientId);
        Assert.Equal("Anna de Vries", saved.Client);
        Assert.Equal([store.Steps[0].Id, store.Steps[5].Id], saved.SnapshotSteps.Select(s => s.Id));
        Assert.Equal([Induction(store).Substeps[2].Id], saved.Selection(store.Steps[5].Id)!.IncludedSubstepIds);
        // The personalization is copied from the client when the session is built.
        Assert.Equal("Anna", saved.PersonalizationSnapshot!.FirstName);
        Assert.Equal(TherapySessionStatus.Draft, session.Status);

        // The builder's current ticks can become a new structure. The name is trimmed, and the
        // count is two because only two steps are selected.
        var copy = store.CreateTemplate(" Uit sessie ", builder.CurrentSelections(), builder.SessionAudio);
        Assert.Equal("Uit sessie", copy.Name);
        Assert.Equal(2, copy.StepCount);
    }

    [Fact]
    public void Upsert_PayloadOnlyKeepsFrozenSnapshot_ChangedChoiceAddsSteps()
    {
        var store = TestData.FreshStore();
        // "Bo" matches no client record, so this session carries only the client text.
        var session = store.AddSession(new TherapySession { Name = "S", Client = "Bo", Selections = store.DefaultTemplateSelections().Take(2).ToList() });
        var frozenText = session.SnapshotSteps[0].Text;
        // The library text changes after the session was made and is saved, so the frozen snapshot
        // can be told apart from the library.
        store.Steps[0].Text = "<p>Nieuwe tekst</p>";
        store.Save();

        // Editing an existing session passes the steps available to it together with the session
        // itself.
        var builder = new SessionBuilderViewModel(store.AvailableSessionStepsFor(session), session);
        var edited = builder.Build();
        edited.Notes = "Notitie";
        // This upsert changes only the notes. The snapshot keeps its old text, and SessionStepsFor
        // returns the snapshot and not the library.
        store.UpsertSession(edited);
        var stored = store.Sessions.Single();
        Assert.Equal("Notitie", stored.Notes);
        Assert.Equal(frozenText, stored.SnapshotSteps[0].Text);
        Assert.Equal(store.SessionStepsFor(stored), stored.SnapshotSteps);

        builder = new SessionBuilderViewModel(store.AvailableSessionStepsFor(stored), stored);
        // This ticks a library step that is not yet in the session. After the upsert the snapshot
        // has three steps, but the first one keeps its frozen text, so the existing steps are not
        // refreshed.
        builder.Steps.Single(r => r.Step.Id == store.Steps[3].Id).IsSelected = true;
        store.UpsertSession(builder.Build());
        stored = new AppStore().Sessions.Single();
        Assert.Equal(3, stored.SnapshotSteps.Count);
        Assert.Equal(frozenText, stored.SnapshotSteps[0].Text);
        Assert.Equal("Notitie", stored.Notes);
    }

    [Fact]
    public void Lifecycle_PrepareRunPauseCompleteCancelAndReset()
    {
        var store = TestData.FreshStore();
        var session = store.AddSession(new TherapySession { Name = "S", Selections = store.DefaultTemplateSelections() });
        Assert.Equal("Markeer als voorbereid", session.LifecycleActionLabel);
        // A draft offers "mark as prepared". After preparing, the open action becomes "Start".
        store.SetSessionPrepared(session.Id);
        Assert.Equal(TherapySessionStatus.Prepared, session.Status);
        Assert.Equal("▶ Starten", session.OpenActionLabel);

        // BeginSessionRun returns true for a prepared session, and the label switches to "Resume".
        Assert.True(store.BeginSessionRun(session.Id));
        Assert.Equal("▶ Hervatten", session.OpenActionLabel);
        var started = session.StartedAt;
        // Pauses add run time: 600 plus the later 125.5 gives the 725.5 asserted below. The -5
        // pause adds nothing to that total.
        store.PauseSessionRun(session.Id, 600);
        store.PauseSessionRun(session.Id, -5);
        // Resuming after a pause is allowed and keeps the first StartedAt.
        Assert.True(store.BeginSessionRun(session.Id));
        Assert.Equal(started, session.StartedAt);
        store.CompleteSessionRun(session.Id, 125.5);
        Assert.Equal(725.5, session.DurationSeconds);
        // 725.5 seconds is about 12.09 minutes, shown as "12 min".
        Assert.EndsWith("Uitvoertijd 12 min", session.LifecycleSummary);
        // A completed session cannot be started again. It can only be viewed.
        Assert.False(store.BeginSessionRun(session.Id));
        Assert.Equal("Bekijken", session.OpenActionLabel);

        var reloaded = new AppStore().Sessions.Single();
        Assert.Equal(TherapySessionStatus.Completed, reloaded.Status);
        Assert.NotNull(reloaded.CompletedAt);

        // A reset to draft clears the start time and the run duration.
        store.ResetSessionToDraft(session.Id);
        Assert.Null(session.StartedAt);
        Assert.Equal(0, session.DurationSeconds);
        // Cancelling stamps CancelledAt, and a cancelled session refuses BeginSessionRun as well.
        store.CancelSession(session.Id);
        Assert.Equal(TherapySessionStatus.Cancelled, session.Status);
        Assert.NotNull(session.CancelledAt);
        Assert.False(store.BeginSessionRun(session.Id));
        // Deleting the session leaves the sessions file with no sessions.
        store.DeleteSession(session);
        Assert.Empty(new AppStore().Sessions);
    }

    [Fact]
    public void Script_RunStepsOutlineAndTechniques_FollowSelectionAndPersonalization()
    {
        var store = TestData.FreshStore();
        var client = store.AddClient("Eva", "Jansen");
        // Formal address, a feminine pronoun and a goal that contains "&" exercise each
        // placeholder below.
        client.FormalAddress = true;
        client.Pronoun = ClientPronoun.Feminine;
        client.Goal = "Rust & slaap";
        store.UpdateClient(client);
        store.Steps[0].Text = "<p>Welkom {voornaam}, hoe voelt {je/u} zich? {Hij/zij/hen} wil: {doel}.</p>";
        var induction = Induction(store);
        // Giving the first option the step's own name checks that it gets no h3 heading of its
        // own, and that it is left out of the outline and the technique names.
        induction.Substeps[0].Name = "Inductie";
        store.Save();
        var spiegel = induction.Substeps[5];
        // IncludeText = false drops the induction step's own text from the script. Only its two
        // listed options remain.
        var session = store.AddSession(new TherapySession
        {
            Name = "S",
            Client = "Eva Jansen",
            Selections =
            [
                new SessionStepSelection { StepId = store.Steps[0].Id },
                new SessionStepSelection
                {
                    StepId = induction.Id,
                    IncludeText = false,
                    IncludedSubstepIds = [induction.Substeps[0].Id, spiegel.Id],
                    SubstepOrder = [induction.Substeps[0].Id, spiegel.Id],
                },
            ],
        });

        var html = store.GenerateSessionHtml(session);
        Assert.Contains("Welkom Eva, hoe voelt u zich? Zij wil: Rust &amp; slaap.", html);
        Assert.Contains("<h2>Inductie</h2>", html);
        Assert.DoesNotContain("<h3>Inductie</h3>", html);
        Assert.Contains("<h3>Spiegelmethode</h3>", html);
        Assert.DoesNotContain(induction.Text, html);

        // Run steps follow the selection order. Each run step carries its option descriptions in
        // Html and keeps its selection.
        var run = store.BuildRunSteps(session);
        Assert.Equal(["Welkom & Rapport", "Inductie"], run.Select(r => r.Name));
        Assert.Contains(spiegel.Description, run[1].Html);
        Assert.Equal(induction.Id, run[1].Selection.StepId);

        var outline = store.BuildSessionOutline(session);
        Assert.Equal(["Spiegelmethode"], outline[1].Substeps);
        // A step that has options is named "step: option" in the technique names. The option that
        // shares the step's name is not listed.
        Assert.Equal(["Welkom & Rapport", "Inductie: Spiegelmethode"], store.TechniqueNames(session));

        // The client's later change does not reach a frozen session.
        client.FormalAddress = false;
        // The client change is saved, yet the script still reads "u", because it uses the
        // session's personalization snapshot.
        store.UpdateClient(client);
        Assert.Contains("hoe voelt u zich", store.GenerateSessionHtml(session));
    }

    [Fact]
    public void RefreshedSnapshot_TakesCurrentStepsAndKeepsUsedOldOptions()
    {
        var store = TestData.FreshStore();
        var induction = Induction(store);
        // The option at index 1 is selected, then deleted from the library, so it exists only in
        // the session's snapshot.
        var used = induction.Substeps[1];
        var session = store.AddSession(new TherapySession
        {
            Name = "Oud",
            Selections =
            [
                new SessionStepSelection { StepId = store.Steps[0].Id },
                new SessionStepSelection { StepId = induction.Id, IncludedSubstepIds = [used.Id], SubstepOrder = [used.Id] },
                new SessionStepSelection { StepId = store.Steps[15].Id },
            ],
        });
        // The library changes after the session was made: new text for step 0, the used option
        // removed, and the step at index 15 deleted.
        store.Steps[0].Text = "<p>Bijgewerkt</p>";
        store.DeleteSubstep(induction, used);
        store.DeleteStep(store.Steps[15]);

        // A refresh is done in this order: build from the builder, ask the store for a refreshed
        // snapshot, load that into the builder with its available steps, then upsert the builder's
        // result.
        var builder = new SessionBuilderViewModel(store.AvailableSessionStepsFor(session), session);
        var refreshed = store.RefreshedSessionSnapshot(builder.Build());
        builder.ApplyRefreshedSession(store.AvailableSessionStepsFor(refreshed), refreshed);
        store.UpsertSession(builder.Build());

        var saved = new AppStore().Sessions.Single();
        Assert.Equal("<p>Bijgewerkt</p>", saved.SnapshotSteps[0].Text);
        // The deleted option is kept because the session uses it, and it stays the only selected
        // option.
        Assert.Contains(saved.SnapshotSteps[1].Substeps, s => s.Id == used.Id);
        Assert.Equal([used.Id], saved.Selection(induction.Id)!.IncludedSubstepIds);
        // The snapshot still has a third step, even though the library step it was built from was
        // deleted.
        Assert.Equal("Nabespreking", saved.SnapshotSteps[2].Name);
    }

    [Fact]
    public void OldSessionsFile_IsMigratedToClientsSnapshotsAndLifecycle()
    {
        var store = TestData.FreshStore();
        var stepId = store.Steps[4].Id;
        // Older file layout: "stepID" keys, the client only as text, and one selection pointing to
        // an unknown step id. The second session has just a blank report goal.
        File.WriteAllText(AppPaths.SessionsFile, $$"""
            [
              { "id": "{{Guid.NewGuid()}}", "name": "Oud", "client": "Piet Bakker", "sudEnd": 3,
                "selections": [ { "stepID": "{{stepId}}" }, { "stepID": "{{Guid.NewGuid()}}" } ] },
              { "id": "{{Guid.NewGuid()}}", "name": "Concept", "report": { "goal": " " } }
            ]
            """);

        var migrated = new AppStore();
        // The client text "Piet Bakker" produces one client record. The second session has no
        // client and produces none.
        var client = Assert.Single(migrated.Clients);
        Assert.Equal("Piet", client.FirstName);
        var old = migrated.Sessions.Single(s => s.Name == "Oud");
        Assert.Equal(client.Id, old.ClientId);
        Assert.Equal(TherapySessionStatus.Completed, old.Status);
        // The selection with an unknown step id yields no snapshot step.
        Assert.Equal(stepId, Assert.Single(old.SnapshotSteps).Id);
        Assert.Equal("Piet", old.PersonalizationSnapshot!.FirstName);
        Assert.Equal(TherapySessionStatus.Draft, migrated.Sessions.Single(s => s.Name == "Concept").Status);
        // Loading rewrites the sessions file, so every session on disk now has LifecycleVersion 1.
        Assert.All(SessionsJson.Load(AppPaths.SessionsFile), s => Assert.Equal(1, s.LifecycleVersion));
    }

    [Fact]
    public void Report_SavedWithTechniquesAndShownInDossier()
    {
        var store = TestData.FreshStore();
        var client = store.AddClient("Lot", "Visser");
        var session = store.AddSession(new TherapySession { Name = "Angst", Client = "Lot Visser", SudStart = 7, SudEnd = 3, Selections = store.DefaultTemplateSelections().Take(1).ToList() });
        session.Report.Techniques = store.TechniqueNames(session);
        // The angle brackets must come out HTML-escaped in the dossier.
        session.Report.Result = "Rustiger <ademhaling>";
        session.Report.UpdatedAt = 1_700_000_000;
        store.UpsertSession(session);
        var intake = store.AddIntake(client.Id);
        var yesNo = intake.Sections.SelectMany(s => s.Questions).First(q => q.Type == IntakeQuestionType.YesNo);
        // A yes/no answer stored as "yes" shows as "Ja" in the dossier.
        intake.SetValue(yesNo.Id, "yes");

        var saved = new AppStore().Sessions.Single();
        Assert.Equal(["Welkom & Rapport"], saved.Report.Techniques);
        Assert.True(saved.Report.HasContent);

        // The range runs from yesterday to tomorrow, so a session created today falls inside it.
        var html = ClientDossierHtml.Build(client, store.SessionsForClient(client.Id), store.IntakesForClient(client.Id), DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));
        Assert.Contains("Lot Visser", html);
        Assert.Contains("Rustiger &lt;ademhaling&gt;", html);
        Assert.Contains("Ja", html);
        // The file name uses the client's name and both range dates as yyyyMMdd.
        Assert.Equal($"Clientdossier - Lot Visser - {DateTime.Today.AddDays(-1):yyyyMMdd}-{DateTime.Today.AddDays(1):yyyyMMdd}.html",
            ClientDossierHtml.FileName(client, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)));
    }
}
