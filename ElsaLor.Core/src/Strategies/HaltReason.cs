using System;

namespace ElsaLor.Core.Strategies;

internal static class HaltReason
{
    // A period is added so the reason reads as a sentence. A reason that already ends
    // in '.', '!' or '?' is returned as it is, so it never ends in "..".
    public static string Sentence(string? reason)
    {
        // Null and whitespace-only reasons both fall to the placeholder, so the result is never
        // empty.
        string text = reason?.Trim() ?? "";
        if (text.Length == 0)
        {
            return "(no reason given).";
        }

        char last = text[^1];
        bool alreadyClosed = last is '.' or '!' or '?';
        return alreadyClosed ? text : text + ".";
    }
}
