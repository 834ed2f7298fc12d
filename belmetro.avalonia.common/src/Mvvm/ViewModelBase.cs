using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace belmetro.avalonia.common.Mvvm;

/// <summary>
/// Base of the view models bound by the views: a property set through <see cref="SetField{T}"/>
/// tells its bindings when it changes.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Tells the bindings that a property changed. With no name, the calling property is meant.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Stores the value and raises the change under the property's name, unless the field already
    /// holds an equal value. Returns whether it changed, so a caller can raise what depends on it.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
