using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>The tabs of the active panel: each activates its session, and its × closes it.</summary>
public sealed class TabRow : RebuiltList
{
    readonly StackPanel _list = new() { Orientation = Orientation.Horizontal };

    public TabRow() : base(nameof(MainViewModel.ActiveTab))
    {
        Content = new ScrollViewer { Content = _list, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    protected override INotifyCollectionChanged Source(MainViewModel vm) => vm.Tabs;

    protected override void Rebuild(MainViewModel? vm)
    {
        _list.Children.Clear();
        if (vm is null) return;
        foreach (var tab in vm.Tabs)
        {
            var close = new Button { Content = "\u00D7", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(6, 0, 0, 0), ToolTip = Strings.Close };
            close.Click += (_, _) => vm.CloseTab(tab);
            var state = new TextBlock { Margin = new Thickness(6, 0, 0, 0), Opacity = 0.7 };
            state.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(TabViewModel.StateText)) { Source = tab });
            var button = new Button
            {
                Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = tab.Title }, state, close } },
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 2, 0),
                FontWeight = tab.IsActive ? FontWeights.Bold : FontWeights.Normal,
                ContextMenu = ContextMenus.Tab(vm, tab),
            };
            button.Click += (_, _) => vm.ActivateTab(tab);
            _list.Children.Add(button);
        }
    }
}
