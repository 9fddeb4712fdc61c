using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolreDex.Core;

/// <summary>
/// Base for objects that raise property-change notifications.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string name = null!) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <returns><c>true</c> when the value changed and the notification was raised.</returns>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null!)
    {
        // Equal values raise nothing, so listeners only hear about real changes.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
