using System.Security.Cryptography;

namespace QuaveMex.App.Services.Network;

/// <summary>Reads the hosts file into entries; nothing here writes it.</summary>
public static class HostsFileParser
{
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    public static HostsFileSnapshot Read(string path)
    {
        if (!File.Exists(path)) return new HostsFileSnapshot { Exists = false };
        try
        {
            var bytes = File.ReadAllBytes(path);
            using var reader = new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true);
            var lines = reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            return new HostsFileSnapshot
            {
                Exists = true,
                ContentHash = Convert.ToHexString(SHA256.HashData(bytes)),
                Lines = lines,
                Entries = Parse(lines)
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new HostsFileSnapshot { Exists = true, ReadFailed = true };
        }
    }

    /// <summary>
    /// One entry per line that holds an address and at least one name; comments after '#' are
    /// dropped. Line numbers start at 1.
    /// </summary>
    public static IReadOnlyList<HostsEntrySnapshot> Parse(IReadOnlyList<string> lines)
    {
        var entries = new List<HostsEntrySnapshot>();
        for (var i = 0; i < lines.Count; i++)
        {
            var text = lines[i];
            var hash = text.IndexOf('#');
            var fields = (hash >= 0 ? text[..hash] : text).Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 2 || !NetworkAddressRules.TryParse(fields[0], out _)) continue;
            entries.Add(new HostsEntrySnapshot(i + 1, fields[0], fields[1..], text));
        }
        return entries;
    }

    /// <summary>
    /// An address that sends a name nowhere: unspecified (0.0.0.0, ::) or loopback (127.x, ::1).
    /// </summary>
    public static bool IsBlockingAddress(string address)
        => NetworkAddressRules.IsUnspecified(address) || NetworkAddressRules.IsLoopback(address);
}
