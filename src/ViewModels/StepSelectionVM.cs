/*
 * One row of a session or session-structure editor: a structure step with its tick, its
 * include-text flag and a row per substep. The rows start from an existing selection, or, for a
 * brand-new session, from the same defaults as AppStore.DefaultTemplateSelections (every step
 * ticked, the text unless the step excludes it, the only substep of a one-option step).
 * BuildSelection turns a ticked row back into a SessionStepSelection.
 */
using System.Collections.ObjectModel;
using ValvoVio.Models;

namespace ValvoVio.ViewModels;

public sealed class StepSelectionVM : ObservableObject
{
    private readonly SessionStepSelection? _selection;
    private bool _isSelected;
    private bool _includeText;

    public Step Step { get; }
    public ObservableCollection<SubstepSelectionVM> Substeps { get; }

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public bool IncludeText { get => _includeText; set => Set(ref _includeText, value); }

    public StepSelectionVM(Step step, SessionStepSelection? selection, bool isNew = false)
    {
        Step = step;
        _selection = selection;
        _isSelected = selection != null || isNew;
        _includeText = selection?.IncludeText ?? !step.ExcludeTextByDefault;
        // Substeps follow the saved order; substeps missing from it come after, in structure order.
        var order = selection?.SubstepOrder ?? [];
        var ordered = step.Substeps.OrderBy(s => order.IndexOf(s.Id) is var i && i >= 0 ? i : int.MaxValue);
        Substeps = new ObservableCollection<SubstepSelectionVM>(ordered.Select(s => new SubstepSelectionVM(s,
            selection != null ? selection.IncludedSubstepIds.Contains(s.Id) : isNew && step.Substeps.Count == 1)));
    }

    /// <summary>
    /// Null for an unticked step. A ticked step keeps the Id and expanded state of the selection it
    /// started from.
    /// </summary>
    public SessionStepSelection? BuildSelection()
    {
        if (!IsSelected) return null;
        return new SessionStepSelection
        {
            Id = _selection?.Id ?? Guid.NewGuid(),
            StepId = Step.Id,
            IncludeText = IncludeText,
            IncludedSubstepIds = Substeps.Where(s => s.IsSelected).Select(s => s.Substep.Id).ToList(),
            // There is no reordering here, so a saved order is written back as it was.
            SubstepOrder = _selection?.SubstepOrder.ToList() ?? Step.Substeps.Select(s => s.Id).ToList(),
            Expanded = _selection?.Expanded ?? true,
        };
    }
}

/// <summary>Een substap met zijn vinkje.</summary>
public sealed class SubstepSelectionVM : ObservableObject
{
    private bool _isSelected;

    public Substep Substep { get; }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    public SubstepSelectionVM(Substep substep, bool isSelected)
    {
        Substep = substep;
        _isSelected = isSelected;
    }
}
