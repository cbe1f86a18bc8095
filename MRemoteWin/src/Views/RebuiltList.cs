using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Controls;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>
/// A row of buttons rebuilt from the main view model whenever its collection or one of its
/// properties changes; the tab row and the panel strip are such rows.
/// </summary>
public abstract class RebuiltList : UserControl
{
    readonly string _property;
    MainViewModel? _vm;

    protected RebuiltList(string property)
    {
        _property = property;
        DataContextChanged += (_, _) => Attach(DataContext as MainViewModel);
    }

    /// <summary>The collection the row shows.</summary>
    protected abstract INotifyCollectionChanged Source(MainViewModel vm);

    /// <summary>Fills the row again; null when no view model is attached.</summary>
    protected abstract void Rebuild(MainViewModel? vm);

    void Attach(MainViewModel? vm)
    {
        if (_vm is not null)
        {
            Source(_vm).CollectionChanged -= OnCollectionChanged;
            _vm.PropertyChanged -= OnPropertyChanged;
        }
        _vm = vm;
        if (vm is not null)
        {
            Source(vm).CollectionChanged += OnCollectionChanged;
            vm.PropertyChanged += OnPropertyChanged;
        }
        Rebuild(vm);
    }

    void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild(_vm);

    void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == _property) Rebuild(_vm);
    }
}
