/*
 * Base class for every model and view model that binds to the UI. Set writes a backing field and
 * raises PropertyChanged only when the value really changes, and reports whether it did, so a
 * setter can announce its derived properties on a real change only.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValvoVio.Models;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// An empty name tells bindings that every property may have changed.
    /// </summary>
    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name ?? string.Empty);
        return true;
    }
}
