/*
 * Stand-in for the isemail validator (com.dominicsayers.isemail), which no registry serves here.
 * IsEmailValid checks an address against the RFC 5321 / 5322 syntax: a dot-atom or quoted local
 * part of at most 64 characters, an @, and a host name of labels (letters, digits, inner hyphens,
 * at most 63 each, the last not all digits) or a bracketed IPv4 / IPv6 address, 254 characters in
 * all. Comments and folding white space, which mail addresses no longer carry, are refused.
 */
using System.Net;
using System.Net.Sockets;

namespace com.dominicsayers.isemail;

public class IsEMail
{
    private const string AtomSymbols = "!#$%&'*+-/=?^_`{|}~";

    public bool IsEmailValid(string email)
    {
        if (string.IsNullOrEmpty(email) || email.Length > 254) return false;
        var at = email.LastIndexOf('@');
        if (at <= 0 || at == email.Length - 1) return false;
        return IsLocalPart(email[..at]) && IsDomain(email[(at + 1)..]);
    }

    private static bool IsLocalPart(string local)
    {
        if (local.Length > 64) return false;
        if (local.Length >= 2 && local[0] == '"' && local[^1] == '"') return IsQuotedText(local[1..^1]);
        return local.Split('.').All(atom => atom.Length > 0 && atom.All(c => char.IsAsciiLetterOrDigit(c) || AtomSymbols.Contains(c)));
    }

    // Printable ASCII, space and tab; a backslash quotes the next such character, a bare quote ends it.
    private static bool IsQuotedText(string text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            var quoted = text[index] == '\\';
            if (quoted && ++index == text.Length) return false;
            var c = text[index];
            if (c > '~' || c < ' ' && c != '\t' || c == '"' && !quoted) return false;
        }
        return true;
    }

    private static bool IsDomain(string domain)
    {
        if (domain.Length >= 2 && domain[0] == '[' && domain[^1] == ']') return IsAddressLiteral(domain[1..^1]);
        if (domain.Length > 253) return false;
        var labels = domain.Split('.');
        return labels.All(label => label.Length is > 0 and <= 63 && label[0] != '-' && label[^1] != '-'
                                   && label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
               && !labels[^1].All(char.IsAsciiDigit);
    }

    private static bool IsAddressLiteral(string literal)
    {
        if (literal.StartsWith("IPv6:", StringComparison.OrdinalIgnoreCase))
            return !literal.Contains('%') && IPAddress.TryParse(literal[5..], out var address) && address.AddressFamily == AddressFamily.InterNetworkV6;
        var parts = literal.Split('.');
        return parts.Length == 4 && parts.All(part => part.Length is > 0 and <= 3 && part.All(char.IsAsciiDigit) && int.Parse(part) <= 255);
    }
}
