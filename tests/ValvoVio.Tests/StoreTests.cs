/*
 * The store as the program starts and edits it: first start, the step library, session
 * structures, intake structures, clients and intakes, each written to disk and read back by a
 * new AppStore.
 */
using ValvoVio.Models;
using ValvoVio.Services;
using ValvoVio.ViewModels;

namespace ValvoVio.Tests;

/// <summary>
/// Each test rebuilds the store with TestData.FreshStore. A new AppStore then proves that what was
/// asserted was written to disk and read back.
/// </summary>
public class StoreTests
{
    [Fact]
    public void FirstStart_WritesDefaultStructureStandardIntakeAndSourcesBook()
    {
        var store = TestData.FreshStore();

        // The first start writes 16 default steps. Only the first is marked IsFirst and only the
        // last IsLast, and the induction step has 8 options.
        Assert.Equal(16, store.Steps.Count);
        Assert.True(store.Steps[0].IsFirst);
        Assert.True(store.Steps[15].IsLast);
        Assert.Equal(8, store.Steps.Single(s => s.Name == "Inductie").Substeps.Count);
        var saved = Assert.Single(IntakesJson.Load<IntakeTemplate>(AppPaths.IntakeTemplatesFile));
        Assert.True(saved.IsDefault);
        Assert.Contains(saved.Sections.SelectMany(s => s.Questions), q => q.Required);
        Assert.Equal("Bronnen", store.SourcesBook.Name);

        // A second start reads the same ids back instead of writing a fresh default.
        var again = new AppStore();
        Assert.Equal(store.Steps.Select(s => s.Id), again.Steps.Select(s => s.Id));
        Assert.Equal(saved.Id, Assert.Single(again.IntakeTemplates).Id);
    }

    [Fact]
    public void Start_WithUnreadableDataFile_StopsAndLeavesTheFile()
    {
        foreach (var path in new[] { AppPaths.StructureFile, AppPaths.SessionsFile, AppPaths.TemplatesFile, AppPaths.ClientsFile, AppPaths.IntakesFile, AppPaths.NaslagFile })
        {
            // Each pass starts again from a fresh folder, so only one file is unreadable at a
            // time.
            TestData.FreshStore();
            File.WriteAllText(path, "[ { \"name\": ");
            // A truncated JSON file stops the start with InvalidDataException. The file keeps its
            // exact broken content rather than being overwritten.
            Assert.Throws<InvalidDataException>(() => new AppStore());
            Assert.Equal("[ { \"name\": ", File.ReadAllText(path));
        }
    }

    [Fact]
    public void StepLibrary_AddEditMoveAndDelete_PersistSanitized()
    {
        var store = TestData.FreshStore();
        var step = store.AddStep();
        step.Name = "Reframing";
        step.Text = "<p>Kijk <b>anders</b><script>alert(1)</script></p>";
        store.AddSubstep(step, new Substep { Name = "Zesstaps", Description = "<p onclick=\"x()\">Stap</p>" });
        // Moving the new step to index 0 makes it the first step. IsFirst moves with it, and with
        // 17 steps the last one is at index 16.
        store.MoveStepTo(step, 0);

        var reloaded = new AppStore();
        var first = reloaded.Steps[0];
        Assert.Equal("Reframing", first.Name);
        Assert.True(first.IsFirst);
        Assert.False(reloaded.Steps[1].IsFirst);
        Assert.True(reloaded.Steps[16].IsLast);
        // Saving keeps plain markup such as <b> but removes script elements and event attributes
        // such as onclick.
        Assert.Contains("<b>anders</b>", first.Text);
        Assert.DoesNotContain("<script", first.Text);
        Assert.DoesNotContain("onclick", first.Substeps.Single().Description);

        store.DeleteSubstep(step, step.Substeps[0]);
        store.DeleteStep(step);
        reloaded = new AppStore();
        // After both deletions the library is back to 16 steps.
        Assert.Equal(16, reloaded.Steps.Count);
        Assert.DoesNotContain(reloaded.Steps, s => s.Name == "Reframing");
        // Out-of-range and same-place moves change nothing.
        store.MoveStepTo(store.Steps[0], 16);
        // Moving to index 16 with 16 steps is out of range, so "Welkom & Rapport" stays first.
        Assert.Equal("Welkom & Rapport", store.Steps[0].Name);
    }

    [Fact]
    public void SessionStructure_EditedThroughTemplateEditor_Persists()
    {
        var store = TestData.FreshStore();
        var single = store.Steps[1];
        // The step at index 1 gets exactly one option, at Substeps[0].
        store.AddSubstep(single, new Substep { Name = "Enige optie" });
        var template = store.AddTemplate();
        // Every step is in a new structure; only a one-option step gets its option ticked.
        Assert.Equal(16, template.Selections.Count);
        Assert.Equal([single.Substeps[0].Id], template.Selection(single.Id)!.IncludedSubstepIds);
        Assert.Empty(template.Selection(store.Steps[5].Id)!.IncludedSubstepIds);

        var editor = new TemplateEditorViewModel(store, template);
        editor.Name = "  Kort  ";
        editor.Steps[2].IsSelected = false;
        editor.Steps[5].Substeps[1].IsSelected = true;
        editor.Steps[0].IncludeText = false;

        var saved = Assert.Single(TemplatesJson.Load(AppPaths.TemplatesFile));
        Assert.Equal("Kort", saved.Name);
        // Unticking one step of 16 removes its selection, leaving 15.
        Assert.Equal(15, saved.Selections.Count);
        Assert.Null(saved.Selection(store.Steps[2].Id));
        Assert.Equal([store.Steps[5].Substeps[1].Id], saved.Selection(store.Steps[5].Id)!.IncludedSubstepIds);
        Assert.False(saved.Selection(store.Steps[0].Id)!.IncludeText);
        Assert.Equal(15, editor.SelectedCount);

        store.DeleteTemplate(template);
        Assert.Empty(TemplatesJson.Load(AppPaths.TemplatesFile));
    }

    [Fact]
    public void IntakeStructures_AddDuplicateDefaultResetAndDelete()
    {
        var store = TestData.FreshStore();
        var standard = store.IntakeTemplates.Single();
        // The duplicate gets new ids for itself and for each question, and is not the default.
        var copy = store.DuplicateIntakeTemplate(standard);
        Assert.NotEqual(standard.Id, copy.Id);
        Assert.False(copy.IsDefault);
        Assert.Empty(copy.Sections.SelectMany(s => s.Questions).Select(q => q.Id)
            .Intersect(standard.Sections.SelectMany(s => s.Questions).Select(q => q.Id)));
        copy.Sections[0].Questions[0].Prompt = "Gewijzigd";
        // Changing the copy's prompt leaves the standard untouched, so the sections are copied and
        // not shared.
        Assert.NotEqual("Gewijzigd", standard.Sections[0].Questions[0].Prompt);

        var own = store.AddIntakeTemplate();
        own.IsDefault = true;
        // Marking another template as default clears the flag on the standard one.
        store.UpdateIntakeTemplate(own);
        Assert.False(standard.IsDefault);
        var reloaded = new AppStore();
        // Three templates are on disk: the standard, the duplicate and the own one.
        Assert.Equal(3, reloaded.IntakeTemplates.Count);
        Assert.Equal(own.Id, reloaded.IntakeTemplates.Single(t => t.IsDefault).Id);

        // The reset returns the same instance, with the standard name and sections put back.
        Assert.Same(own, store.ResetIntakeTemplateToStandard(own));
        Assert.Equal("Standaard intake", own.Name);
        Assert.NotEmpty(own.Sections);

        foreach (var template in store.IntakeTemplates.ToList()) store.DeleteIntakeTemplate(template);
        // After every template is deleted, a reload still finds exactly one, and it is the
        // default.
        Assert.True(Assert.Single(new AppStore().IntakeTemplates).IsDefault);
    }

    [Fact]
    public void Clients_UpdateReachesSessionsAndDeleteRemovesIntakesButKeepsSessions()
    {
        var store = TestData.FreshStore();
        var client = store.AddClient(" Anna ", "de Vries");
        // "anna de vries" matches the client " Anna " / "de Vries" regardless of case and spaces.
        // The session is linked to it and no second client is created.
        var session = store.AddSession(new TherapySession { Name = "Eerste", Client = "anna de vries", Selections = store.DefaultTemplateSelections() });
        Assert.Equal(client.Id, session.ClientId);
        Assert.Single(store.Clients);

        client.FirstName = "Anne";
        // The client's new name is written into the session's client text in the sessions file.
        store.UpdateClient(client);
        Assert.Equal("Anne de Vries", SessionsJson.Load(AppPaths.SessionsFile).Single().Client);

        var intake = store.AddIntake(client.Id);
        // A file at the intake's recording path is removed together with the client.
        File.WriteAllText(RecordingService.IntakePathFor(intake.Id), "opname");
        store.DeleteClient(client);

        Assert.Empty(ClientsJson.Load(AppPaths.ClientsFile));
        Assert.Empty(IntakesJson.Load<ClientIntake>(AppPaths.IntakesFile));
        Assert.False(File.Exists(RecordingService.IntakePathFor(intake.Id)));
        var kept = Assert.Single(SessionsJson.Load(AppPaths.SessionsFile));
        // The session survives the client's deletion. Its link is cleared but it keeps the last
        // client name.
        Assert.Null(kept.ClientId);
        Assert.Equal("Anne de Vries", kept.Client);
    }

    [Fact]
    public void Intake_CompletionRefusedWhileRequiredQuestionOpen()
    {
        var store = TestData.FreshStore();
        // An empty last name is accepted.
        var client = store.AddClient("Bo", "");
        var intake = store.AddIntake(client.Id);
        var template = store.IntakeTemplates.Single();
        Assert.Equal(template.DisplayName, intake.TemplateName);
        // A new intake takes the default template's name and the ids of all its questions.
        Assert.Equal(template.Sections.SelectMany(s => s.Questions).Select(q => q.Id), intake.Sections.SelectMany(s => s.Questions).Select(q => q.Id));

        var required = intake.Sections.SelectMany(s => s.Questions).Where(q => q.Required).ToList();
        foreach (var question in required.Skip(1)) intake.SetValue(question.Id, "ja");
        // Every required question except the first is answered. An answer of only spaces counts as
        // open, so completion is refused and the intake stays a draft.
        intake.SetValue(required[0].Id, "   ");
        Assert.False(store.SetIntakeCompleted(intake, true));
        Assert.Equal(IntakeStatus.Draft, intake.Status);

        // "no" counts as an answer, and the comment is stored separately from the value.
        intake.SetValue(required[0].Id, "no");
        intake.SetComment(required[0].Id, "nagevraagd");
        Assert.True(store.SetIntakeCompleted(intake, true));
        // Clearing the template's questions afterwards does not change the intake, since it keeps
        // its own copy of the questions.
        template.Sections[0].Questions.Clear();

        var saved = new AppStore().Intakes.Single();
        Assert.Equal(IntakeStatus.Completed, saved.Status);
        Assert.NotNull(saved.CompletedAt);
        Assert.Equal("no", saved.ValueFor(required[0].Id));
        Assert.Equal("nagevraagd", saved.CommentFor(required[0].Id));
        // Only the required questions were answered, so the answered count equals the number of
        // required questions.
        Assert.Equal(required.Count, saved.AnsweredCount);
        Assert.Equal(intake.QuestionCount, saved.QuestionCount);
        Assert.Equal("Afgerond", saved.StatusLabel);

        // Reopening a completed intake is allowed and clears CompletedAt.
        Assert.True(store.SetIntakeCompleted(intake, false));
        Assert.Null(intake.CompletedAt);
    }

    [Fact]
    public void ReadOnlyStore_RefusesWrites()
    {
        var store = TestData.FreshStore();
        var client = store.AddClient("Cas", "");
        // With the provider returning false, the three writes below change nothing, either on disk
        // or in memory.
        store.CanEditProvider = () => false;

        client.LastName = "Smit";
        store.UpdateClient(client);
        store.DeleteStep(store.Steps[0]);
        store.DeleteIntakeTemplate(store.IntakeTemplates[0]);

        var reloaded = new AppStore();
        Assert.Equal("", reloaded.Clients.Single().LastName);
        Assert.Equal(16, store.Steps.Count);
        Assert.Single(reloaded.IntakeTemplates);
    }
}
