using System.ComponentModel;

namespace Merchant.Desktop;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>An empty name tells WPF that every property may have changed.</summary>
    protected void RaiseAll() => Raise(string.Empty);
}
