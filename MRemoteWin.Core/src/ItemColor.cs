namespace MRemoteWin.Core;

/// <summary>
/// In-app colors for a connection or folder. Ordinals are the stored values,
/// so never reorder or reuse.
/// </summary>
public enum ItemColor
{
    /// <summary>
    /// Red is ordinal 0, so an unset or default color reads as Red.
    /// </summary>
    Red,
    Orange,
    Yellow,
    Green,
    Teal,
    Blue,
    Purple,
    Pink,
    /// <summary>
    /// Gray is ordinal 8; add new colors after it so stored values keep their meaning.
    /// </summary>
    Gray
}

/// <summary>
/// Icon catalog for a connection or folder. The ordinals are the stored values,
/// so never reorder or reuse; append only.
/// </summary>
public enum ItemIcon
{
    // General
    Folder,
    Star,
    Heart,
    Flag,
    Tag,
    Pin,
    Bolt,
    Fire,
    // Infrastructure
    Server,
    Database,
    Cloud,
    Storage,
    Chip,
    Cube,
    Archive,
    // Network
    Network,
    Wifi,
    Antenna,
    Link,
    Globe,
    Power,
    // Devices
    Desktop,
    Laptop,
    Phone,
    Printer,
    Camera,
    Keyboard,
    Gamepad,
    // Security
    Lock,
    Key,
    Shield,
    // People & Places
    Person,
    Team,
    Home,
    Work,
    Bank,
    Shop,
    Cart,
    Health,
    School,
    Car,
    Plane,
    // Development
    Terminal,
    Code,
    Bug,
    Tools,
    Gear,
    Automation,
    Lab,
    Magic,
    // Monitoring
    Monitor,
    Chart,
    Warning,
    Clock,
    Calendar,
    Mail,
    Chat,
    // Office
    Document,
    Checklist,
    Photo,
    Music,
    Sun,
    /// <summary>
    /// Moon is ordinal 62; new icons go after it, never inside the grouped sections above.
    /// </summary>
    Moon
}

/// <summary>Picker sections; declaration order is the section order; General is the default.</summary>
public enum ItemIconGroup
{
    General,
    Infrastructure,
    Devices,
    People,
    Places,
    Development,
    Office
}
