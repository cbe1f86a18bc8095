namespace MRemoteWin.Core;

/// <summary>Wire/palette knowledge for tree-item decoration (colors and icons).</summary>
public static class ItemStyle
{
    /// <summary>Wire form of a color/icon value ("deepteal", "monitor"): enum name lowercased.</summary>
    public static string Wire<T>(T value) where T : struct, Enum => value.ToString().ToLowerInvariant();

    /// <summary>Parse a wire form back into <typeparamref name="T"/>; null when unknown.
    /// Round-trip is verified so unknown names from a newer file.json version read as unset.</summary>
    public static T? Parse<T>(string? wire) where T : struct, Enum =>
        wire is not null && System.Enum.TryParse<T>(wire, ignoreCase: true, out var value) &&
        Wire(value) == wire
            ? value : null;

    /// <summary>0xRRGGBB accent for <paramref name="color"/>.</summary>
    public static uint Rgb(ItemColor color) => color switch
    {
        ItemColor.Red => 0xe5534b,
        ItemColor.Orange => 0xe8912d,
        ItemColor.Yellow => 0xd4a72c,
        ItemColor.Green => 0x3fb950,
        ItemColor.Teal => 0x2ba3a3,
        ItemColor.Blue => 0x4c8df6,
        ItemColor.Purple => 0xa371f7,
        ItemColor.Pink => 0xdb61a2,
        _ => 0x8b949e, // the default gray
    };

    /// <summary>Picker sections, in display order.</summary>
    public static IReadOnlyList<ItemIcon> Icons(ItemIconGroup group) => group switch
    {
        ItemIconGroup.General => [ItemIcon.Folder, ItemIcon.Star, ItemIcon.Heart, ItemIcon.Flag, ItemIcon.Tag, ItemIcon.Pin, ItemIcon.Bolt, ItemIcon.Fire],
        ItemIconGroup.Infrastructure => [ItemIcon.Server, ItemIcon.Database, ItemIcon.Cloud, ItemIcon.Storage, ItemIcon.Chip, ItemIcon.Cube, ItemIcon.Archive, ItemIcon.Network, ItemIcon.Wifi, ItemIcon.Antenna, ItemIcon.Link, ItemIcon.Globe, ItemIcon.Power],
        ItemIconGroup.Devices => [ItemIcon.Desktop, ItemIcon.Laptop, ItemIcon.Phone, ItemIcon.Printer, ItemIcon.Camera, ItemIcon.Keyboard, ItemIcon.Gamepad],
        ItemIconGroup.People => [ItemIcon.Lock, ItemIcon.Key, ItemIcon.Shield, ItemIcon.Person, ItemIcon.Team],
        ItemIconGroup.Places => [ItemIcon.Home, ItemIcon.Work, ItemIcon.Bank, ItemIcon.Shop, ItemIcon.Cart, ItemIcon.Health, ItemIcon.School, ItemIcon.Car, ItemIcon.Plane],
        ItemIconGroup.Development => [ItemIcon.Terminal, ItemIcon.Code, ItemIcon.Bug, ItemIcon.Tools, ItemIcon.Gear, ItemIcon.Automation, ItemIcon.Lab, ItemIcon.Magic],
        _ => [ItemIcon.Monitor, ItemIcon.Chart, ItemIcon.Warning, ItemIcon.Clock, ItemIcon.Calendar, ItemIcon.Mail, ItemIcon.Chat, ItemIcon.Document, ItemIcon.Checklist, ItemIcon.Photo, ItemIcon.Music, ItemIcon.Sun, ItemIcon.Moon],
    };
}
