using System.Linq;

namespace ZenreLio.Launcher;

public static class GiftCodes
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int Length = 16;

    /// Canonical, grouped code or null. Spaces, dashes and case are
    /// tolerated; O/I/L read like digits.
    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length > 64) return null;
        var code = new string(text.Where(character => !char.IsWhiteSpace(character) && character != '-').ToArray())
            .ToUpperInvariant().Replace('O', '0').Replace('I', '1').Replace('L', '1');
        if (code.Length != Length || code.Any(character => !Alphabet.Contains(character))) return null;
        return $"{code[..4]}-{code[4..8]}-{code[8..12]}-{code[12..]}";
    }
}
