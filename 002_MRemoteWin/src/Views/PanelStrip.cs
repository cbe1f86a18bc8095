using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>The strip of session panels at the window's left edge; the active one is marked.</summary>
public sealed class PanelStrip : UserControl
{
    readonly StackPanel _list = new() { Margin = new Thickness(2) };
    MainViewModel? _vm;

    public PanelStrip()
    {
        Content = _list;
        DataContextChanged += (_, _) => Attach(DataContext as MainViewModel);
    }

    void Attach(MainViewModel? vm)
    {
        if (_vm is not null)
        {
            _vm.Panels.CollectionChanged -= OnPanelsChanged;
            _vm.PropertyChanged -= OnPropertyChanged;
        }
        _vm = vm;
        if (vm is not null)
        {
            vm.Panels.CollectionChanged += OnPanelsChanged;
            vm.PropertyChanged += OnPropertyChanged;
        }
        Rebuild();
    }

    void OnPanelsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ActivePanel)) Rebuild();
    }

    void Rebuild()
    {
        _list.Children.Clear();
        if (_vm is not { } vm) return;
        foreach (var panel in vm.Panels)
        {
            var button = new Button
            {
                Content = new TextBlock { Text = panel, LayoutTransform = new System.Windows.Media.RotateTransform(-90) },
                Padding = new Thickness(4, 8, 4, 8),
                Margin = new Thickness(0, 0, 0, 2),
                FontWeight = panel == vm.ActivePanel ? FontWeights.Bold : FontWeights.Normal,
                ToolTip = panel,
                ContextMenu = ContextMenus.Panel(vm, panel),
            };
            button.Click += (_, _) => vm.Sessions.ActivatePanel(panel);
            _list.Children.Add(button);
        }
    }

}
