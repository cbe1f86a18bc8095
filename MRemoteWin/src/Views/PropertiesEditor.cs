using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MRemoteWin.Core;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>The properties area: the selected item's fields and password, over <see cref="PropertiesViewModel"/>.</summary>
public sealed class PropertiesEditor : UserControl
{
    static readonly BooleanToVisibilityConverter Visible = new();
    readonly StackPanel _fields = new() { Margin = new Thickness(6) };

    public PropertiesEditor(PropertiesViewModel vm)
    {
        DataContext = vm;
        var password = new PasswordBox();
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.IndianRed };
        error.SetBinding(TextBlock.TextProperty, new Binding(nameof(PropertiesViewModel.Error)));
        var apply = new Button { Content = Strings.Apply, IsDefault = false, MinWidth = 80, Margin = new Thickness(0, 6, 6, 0) };
        apply.Click += (_, _) =>
        {
            if (vm.Apply(password.Password)) password.Clear();
        };
        var revert = new Button { Content = Strings.Revert, MinWidth = 80, Margin = new Thickness(0, 6, 0, 0) };
        revert.Click += (_, _) =>
        {
            vm.Load(vm.Id);
            password.Clear();
        };

        Add(Text(Strings.FieldName, nameof(vm.Name)));
        Add(Combo(Strings.FieldProtocol, nameof(vm.Protocols), nameof(vm.Proto)), nameof(vm.IsConnection));
        Add(Text(Strings.FieldHost, nameof(vm.Host)), nameof(vm.IsConnection));
        Add(Text(Strings.FieldPort, nameof(vm.Port)), nameof(vm.IsConnection));
        Add(Text(Strings.FieldUsername, nameof(vm.Username)));
        Add(Check(Strings.FieldInheritUsername, nameof(vm.InheritUsername)));
        Add(Text(Strings.FieldDomain, nameof(vm.Domain)));
        Add(Check(Strings.FieldInheritDomain, nameof(vm.InheritDomain)));
        Add(Labeled(Strings.FieldPassword, password));
        Add(Check(Strings.FieldInheritPassword, nameof(vm.InheritPassword)));
        Add(Text(Strings.FieldPanel, nameof(vm.Panel)), nameof(vm.IsConnection));
        Add(Text(Strings.FieldDescription, nameof(vm.Description)));
        Add(Text(Strings.FieldSshArguments, nameof(vm.SshArguments)), nameof(vm.IsSsh));
        Add(Text(Strings.FieldIdentityFile, nameof(vm.IdentityFile)), nameof(vm.IsSsh));
        Add(Check(Strings.FieldUseAgent, nameof(vm.UseAgent)), nameof(vm.IsSsh));
        Add(Check(Strings.FieldIdentitiesOnly, nameof(vm.IdentitiesOnly)), nameof(vm.IsSsh));
        Add(Text(Strings.FieldJumpHost, nameof(vm.JumpHost)), nameof(vm.IsSsh));
        Add(Text(Strings.FieldJumpUser, nameof(vm.JumpUser)), nameof(vm.IsSsh));
        Add(Text(Strings.FieldJumpPort, nameof(vm.JumpPort)), nameof(vm.IsSsh));
        Add(Combo(Strings.FieldResolution, nameof(vm.Resolutions), nameof(vm.Resolution), Sidebar.Shown<RdpResolution>(Strings.Resolution)), nameof(vm.IsRdp));
        Add(Text(Strings.FieldColorDepth, nameof(vm.ColorDepth)), nameof(vm.IsRdp));
        Add(Check(Strings.FieldRedirectClipboard, nameof(vm.RedirectClipboard)), nameof(vm.IsRdp));
        Add(Check(Strings.FieldRedirectDrives, nameof(vm.RedirectDrives)), nameof(vm.IsRdp));
        Add(Check(Strings.FieldRedirectSound, nameof(vm.RedirectSound)), nameof(vm.IsRdp));
        Add(Check(Strings.FieldConsole, nameof(vm.ConnectToConsole)), nameof(vm.IsRdp));
        Add(Check(Strings.FieldIgnoreCertificate, nameof(vm.IgnoreCertificate)), nameof(vm.IsRdp));
        Add(Text(Strings.FieldGateway, nameof(vm.GatewayHost)), nameof(vm.IsRdp));
        Add(error);
        Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { apply, revert } });
        var scroll = new ScrollViewer { Content = _fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.SetBinding(VisibilityProperty, new Binding(nameof(vm.HasItem)) { Converter = Visible });
        Content = scroll;
    }

    void Add(UIElement field, string? visibleWhen = null)
    {
        if (visibleWhen is not null && field is FrameworkElement element)
            element.SetBinding(VisibilityProperty, new Binding(visibleWhen) { Converter = Visible });
        _fields.Children.Add(field);
    }

    static FrameworkElement Labeled(string label, UIElement input) =>
        new StackPanel { Margin = new Thickness(0, 2, 0, 2), Children = { new TextBlock { Text = label, Opacity = 0.8 }, input } };

    static FrameworkElement Text(string label, string path)
    {
        var box = new TextBox();
        box.SetBinding(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        return Labeled(label, box);
    }

    static FrameworkElement Check(string label, string path)
    {
        var box = new CheckBox { Content = label, Margin = new Thickness(0, 2, 0, 2) };
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return box;
    }

    static FrameworkElement Combo(string label, string itemsPath, string selectedPath, DataTemplate? shown = null)
    {
        var box = new ComboBox { ItemTemplate = shown };
        box.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        box.SetBinding(Selector.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
        return Labeled(label, box);
    }
}
