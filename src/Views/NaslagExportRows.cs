/*
 * Row models for choosing chapters to export. Each chapter row carries its own selection and
 * starts selected. Each book row derives a three-state check from its chapters and pushes a new
 * state down to all of them.
 */
using ValvoVio.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ValvoVio.ViewModels;
using ValvoVio.Services;
namespace ValvoVio.Views;

public sealed class NaslagExportChapterRow : ObservableObject
{
    public NaslagChapter Item { get; init; } = new();
    public bool IsSelected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }
    private bool _selected = true;
    public string Title => $"{Item.DisplayTitle}  ({Item.Topics.Count})";
}

public sealed class NaslagExportBookRow : ObservableObject
{
    public NaslagBook Item { get; init; } = new();
    public List<NaslagExportChapterRow> Chapters { get; init; } = new();
    public string Title => Item.DisplayTitle;

    /// Bewerkbare 3-staten-status die alle hoofdstukken in dit boek aan/uit schakelt.
    public bool? IsChecked
    {
        get
        {
            if (Chapters.Count == 0) return false;
            if (Chapters.All(c => c.IsSelected)) return true;
            // No chapters counts as unchecked. When all are selected the check is true, when some
            // are selected it is null, and when none are it is false; for example, 2 of 3 selected
            // gives null.
            return Chapters.Any(c => c.IsSelected) ? null : false;
        }
        set
        {
            // A null value, as from clicking an indeterminate box, is treated as false and clears
            // every chapter.
            bool v = value == true;
            foreach (var c in Chapters) c.IsSelected = v;
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    /// <summary>
    /// Chapter rows do not notify their book row, so call this after a chapter is toggled to update
    /// the book's check.
    /// </summary>
    public void RefreshChecked() => OnPropertyChanged(nameof(IsChecked));
}
