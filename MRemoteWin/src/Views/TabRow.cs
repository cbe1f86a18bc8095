using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>
/// The tabs of the active panel: each activates its session, and its × closes it. A tab dragged
/// onto another tab is placed before it; dropped on the row's free space, it goes last.
/// </summary>
public sealed class TabRow : RebuiltList
{
    readonly StackPanel _list = new() { Orientation = Orientation.Horizontal };

    public TabRow() : base(nameof(MainViewModel.ActiveTab))
    {
        var row = new ScrollViewer
        {
            Content = _list, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            AllowDrop = true, Background = System.Windows.Media.Brushes.Transparent,
        };
        row.Drop += (_, e) => Drop(e, null);
        Content = row;
    }

    void Drop(DragEventArgs e, TabViewModel? before)
    {
        if (DataContext is not MainViewModel vm || e.Data.GetData(typeof(Guid)) is not Guid id) return;
        vm.Sessions.Reorder(id, before?.Id);
        e.Handled = true;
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
            button.AllowDrop = true;
            button.Drop += (_, e) => Drop(e, tab);
            DragSource.Attach(button, _ => tab.Id);
            _list.Children.Add(button);
        }
    }
}
