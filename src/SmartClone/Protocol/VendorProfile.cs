namespace SmartClone.Protocol;

/// <summary>A vendor board profile: the console commands, partitions
/// and RAM base used for that board.</summary>
public class VendorProfile {
    /// <summary>
    /// Every member is optional: unset strings and UsbStart stay null, and ByName stays false.
    /// </summary>
    public string? Name;
    public string? List;
    public string? Read;
    public string? Write;
    public string? Load;
    public string? Save;
    public string? Usb;
    public string? Ram;
    public string? Note;
    public bool ByName;
    public string[]? UsbStart;
}
