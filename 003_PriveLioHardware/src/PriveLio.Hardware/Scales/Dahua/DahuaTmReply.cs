using System.Globalization;
using System.Text;

namespace PriveLio.Hardware.Scales.Dahua;

/// <summary>
/// The kind of a reply line of the Dahua protocol, by its first two
/// characters.
/// </summary>
public enum DahuaTmReplyKind
{
    /// <summary>Not one of the lines documented below.</summary>
    Unknown,
    /// <summary>An item reply: <c>0u</c>.</summary>
    Item,
    /// <summary>A hotkey table was written: <c>0k</c>.</summary>
    Hotkeys,
    /// <summary>The settings were returned: <c>0n..</c>.</summary>
    Parameters,
    /// <summary>The scrolling label is accepted: <c>0w</c>.</summary>
    Advertisement,
    /// <summary>A display message is accepted: <c>0q</c> / <c>0s</c> / <c>0y</c>.</summary>
    Label,
    /// <summary>A sales record: <c>0j</c>.</summary>
    Record,
    /// <summary>A negative sales record: <c>0e</c>.</summary>
    NegativeRecord,
}

/// <summary>
/// Pure helpers for the replies the scale sends. Each kind is answered in a
/// fixed shape, so the shapes are spelled once here. The record parser is
/// <see cref="DahuaTmRecordReply" />.
/// </summary>
public static class DahuaTmReply
{
    /// <summary>What kind of reply a line is, by its first two characters.</summary>
    public static DahuaTmReplyKind KindOf(string? line)
    {
        if (line is null || line.Length < 2 || line[0] != '0') return DahuaTmReplyKind.Unknown;
        return line[1] switch
        {
            'u'         => DahuaTmReplyKind.Item,
            'k'         => DahuaTmReplyKind.Hotkeys,
            'n'         => DahuaTmReplyKind.Parameters,
            'w'         => DahuaTmReplyKind.Advertisement,
            'q' or 's' or 'y' => DahuaTmReplyKind.Label,
            'j'         => DahuaTmReplyKind.Record,
            'e'         => DahuaTmReplyKind.NegativeRecord,
            _           => DahuaTmReplyKind.Unknown,
        };
    }

    /// <summary>
    /// Whether the scale accepted an item (a <c>0u</c> reply ending in
    /// <c>aaaa</c>), and the PLU it answers, read from the four digits
    /// after <c>0u</c> when they are digits.
    /// </summary>
    public static bool IsItemAck(string? line, out int? plu)
    {
        plu = null;
        if (KindOf(line) != DahuaTmReplyKind.Item || !line!.EndsWith("aaaa", StringComparison.Ordinal))
            return false;
        if (line.Length >= 6 && int.TryParse(line.AsSpan(2, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            plu = number;
        return true;
    }

    /// <summary>Whether the scale accepted the hotkeys (<c>0k</c>).</summary>
    public static bool IsHotkeyAck(string? line) =>
        KindOf(line) == DahuaTmReplyKind.Hotkeys;

    /// <summary>
    /// The line with the control characters the framing left behind (a
    /// stray CR, an ACK) at its ends cut off. Only the ends: what is
    /// inside a reply is checked, never repaired here.
    /// </summary>
    public static string Clean(string line)
    {
        var start = 0;
        var end = line.Length;
        while (start < end && char.IsControl(line[start])) start++;
        while (end > start && char.IsControl(line[end - 1])) end--;
        return line[start..end];
    }

    /// <summary>
    /// A reply, with the characters a value cannot show (anything outside the
    /// printable range) spelled as <c>\xNN</c>.
    /// </summary>
    public static string Printable(string? line)
    {
        if (line is null) return string.Empty;
        var output = new StringBuilder(line.Length);
        foreach (var c in line)
        {
            if (c is >= ' ' and <= '~') output.Append(c);
            else output.Append("\\x").Append(((int)c).ToString("X2"));
        }
        return output.ToString();
    }
}
