/*
 * Flags a disk as virtual when its model or family text contains a known virtualization marker.
 */
using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

/// <summary>Is the disk a virtual one, judged by its model text.</summary>
public static class VirtualDiskDetector
{
    public static readonly string[] Markers =
    [
        "VMWARE", "VIRTUAL", "QEMU", "VBOX", "VIRTUALBOX", "HYPER-V", "MSFT",
    ];

    /// <summary>
    /// Uses a case-insensitive substring test. For example, "QEMU HARDDISK" matches QEMU, while
    /// null or blank text is never virtual.
    /// </summary>
    public static bool IsVirtualText(string? text) =>
        !string.IsNullOrWhiteSpace(text)
        && Markers.Any(text.ToUpperInvariant().Contains);

    public static bool IsVirtual(JsonElement root)
    {
        // A missing device object leaves a default element, for which ReadString returns null.
        var device = root.ValueKind == JsonValueKind.Object
                     && root.TryGetProperty("device", out var d) ? d : default;
        return IsVirtualText(ReadString(root, "model_name"))
               || IsVirtualText(ReadString(root, "model_family"))
               || IsVirtualText(ReadString(device, "model_name"));
    }

    internal static string? ReadString(JsonElement node, string name) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
