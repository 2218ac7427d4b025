using System.Linq;
using System.Text;

namespace PriveLio.Desktop.Controls;

/// <summary>
/// Bidirectional-text helper for user-entered names (shops, people, products, …)
/// that mix Persian/Arabic with Latin/digits.
///
/// TextBlock/TextBox default to a LeftToRight base direction, so WPF's Unicode
/// bidi algorithm lays a line mostly left→right: a brand code stored Latin-first
/// ("DNS 7000") renders as "7000 DNS" and the staff re-type it ("7000DNS").
///
/// Appending an LRM (U+200E), a zero-width left-to-right mark, after a run of RTL
/// characters keeps the words right-to-left while the Latin/digits after them stay put.
///
/// Use it where the text is BOTH rendered (grids, previews) AND typed back: keep a
/// separate backing field for binding, and set the display-only surface via
/// <see cref="Safe"/>.
/// </summary>
public static class BidiText
{
    private const char Lrm = '\u200E';

    /// <summary>True for a Hebrew/Arabic/Persian (RTL) character.</summary>
    public static bool IsRtl(char c) =>
        c is (>= '\u0590' and <= '\u08FF')   // Hebrew, Arabic, Syriac, Thaana, NKo, …
          or (>= '\uFB1D' and <= '\uFDFF')   // Hebrew, Arabic presentation forms A
          or (>= '\uFE70' and <= '\uFEFF');  // Arabic presentation forms B

    /// <summary>
    /// Returns <paramref name="text"/> made safe to render AND re-type: an LRM is
    /// appended after each run of RTL characters. For an all-LTR string it is returned
    /// unchanged; a null one comes back empty.
    /// </summary>
    public static string Safe(this string? text)
    {
        if (string.IsNullOrEmpty(text) || !text.Any(IsRtl))
        {
            return text ?? string.Empty;
        }

        var sb = new StringBuilder(text.Length + 4);
        for (var i = 0; i < text.Length; i++)
        {
            sb.Append(text[i]);
            if (IsRtl(text[i])
                && (i + 1 == text.Length
                    || (!IsRtl(text[i + 1]) && text[i + 1] != ' ')
                    || (text[i + 1] == ' ' && (i + 2 >= text.Length || !IsRtl(text[i + 2])))))
            {
                sb.Append(Lrm);
            }
        }

        return sb.ToString();
    }
}
