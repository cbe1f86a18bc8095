using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>The strip of session panels at the window's left edge; the active one is marked.</summary>
public sealed class PanelStrip : RebuiltList
{
    readonly StackPanel _list = new() { Margin = new Thickness(2) };

    public PanelStrip() : base(nameof(MainViewModel.ActivePanel))
    {
        Content = _list;
    }

    protected override INotifyCollectionChanged Source(MainViewModel vm) => vm.Panels;

    protected override void Rebuild(MainViewModel? vm)
    {
        _list.Children.Clear();
        if (vm is null) return;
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
