using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace belmetro.client;

/// <summary>
/// Base of the client's display state: a property set through <see cref="SetField{T}"/> tells its
/// bindings when it changes.
/// </summary>
public abstract class NotifyBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Tells the bindings that a property changed; with no name, the calling property.</summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Stores the value and raises the change unless the field already holds an equal one; returns whether it changed.</summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
