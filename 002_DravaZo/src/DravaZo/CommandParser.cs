using System;

/// <summary>
/// One SMTP command line split into Kind (Kind01 EHLO .. Kind08 RSET, Kind09 QUIT) and Argument (MAIL/RCPT without FROM:/TO:).
/// </summary>
internal class CommandParser
{
    private static readonly string[] Verbs = { "EHLO", "HELO", "STARTTLS", "AUTH", "MAIL", "RCPT", "DATA", "RSET", "QUIT" };

    public ItemKind Kind { get; private set; }

    public string Argument { get; private set; }

    public static bool TryParse(string line, out CommandParser command)
    {
        command = null;
        string text = (line ?? string.Empty).Trim();
        int space = text.IndexOf(' ');
        string verb = (space < 0 ? text : text.Substring(0, space)).ToUpperInvariant();
        string argument = space < 0 ? string.Empty : text.Substring(space + 1).TrimStart();
        string prefix = verb == "MAIL" ? "FROM:" : verb == "RCPT" ? "TO:" : string.Empty;
        int index = Array.IndexOf(Verbs, verb);
        if (index < 0 || !argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        command = new CommandParser { Kind = (ItemKind)(index + 1), Argument = argument.Substring(prefix.Length) };
        return true;
    }
}
