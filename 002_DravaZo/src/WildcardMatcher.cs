/*
 * Matches a whole input against a wildcard pattern, where '*' matches any run of characters,
 * including none, and '?' matches exactly one. Null input, or a null or empty pattern, gives
 * false, so an empty pattern never matches, even against an empty input. The Contains variants
 * strip outer stars from the filter and wrap it in "*…*" to test for a substring.
 */
using System;

internal class WildcardMatcher
{
    public static bool IsMatch(string input, string pattern)
    {
        return PatternIsMatch(input, pattern, true);
    }
    public static bool IsMatchIgnoreCase(string input, string pattern)
    {
        return PatternIsMatch(input, pattern, false);
    }

    public static bool ContainsMatch(String Text, String Filter)
    {
        // A filter made only of stars trims to empty and becomes "**", which matches any text,
        // including an empty one.
        String FilterTrimmed = Filter.Trim("*".ToCharArray());
        FilterTrimmed = String.Format("*{0}*", FilterTrimmed);
        return IsMatch(Text, FilterTrimmed);
    }

    public static bool ContainsMatchIgnoreCase(String Text, String Filter)
    {
        String FilterTrimmed = Filter.Trim("*".ToCharArray());
        FilterTrimmed = String.Format("*{0}*", FilterTrimmed);
        return IsMatchIgnoreCase(Text, FilterTrimmed);
    }

    private static bool PatternMatchesCharacter(char Character, char PatternCharacter, bool CaseSensitive)
    {
        if (CaseSensitive)
        {
            return (Character == PatternCharacter);
        }
        else
        {
            // Case-insensitive comparison lowers both characters with invariant-culture rules.
            return ((Character == PatternCharacter) || (Char.ToLowerInvariant(Character) == Char.ToLowerInvariant(PatternCharacter)));
        }
    }

    private static bool PatternIsMatch(string input,string pattern, bool caseSensitive)
    {
        if (input == null || String.IsNullOrEmpty(pattern)) return false;

        unsafe
        {
            // The pointers are pinned strings. Once the pattern is used up, *patternPos reads the
            // string's terminating '\0', which is neither '?' nor '*'.
            fixed (char* pPattern = pattern, pInput = input)
            {
                char* patternEnd = pPattern + pattern.Length;
                char* inputEnd = pInput + input.Length;
                char* patternPos = pPattern;
                char* inputPos = pInput;
                char* matchedInput = inputPos;
                char* starOccurrence = null;
                while (inputPos < inputEnd)
                {
                    var isMatch = *patternPos == '?' || PatternMatchesCharacter(*patternPos, *inputPos, caseSensitive);
                    if (isMatch)
                    {
                        inputPos++;
                        patternPos++;
                        continue;
                    }

                    // Only the most recent star is remembered. On a mismatch, the pattern restarts
                    // just after that star while the star absorbs one more input character. For
                    // example, "a*c" against "abc": '*' records 'b', 'c' fails on 'b', it retries
                    // from 'c' in the input and matches.
                    if (*patternPos == '*')
                    {
                        starOccurrence = patternPos++;
                        matchedInput = inputPos;
                    }
                    else if (starOccurrence != null)
                    {
                        patternPos = starOccurrence + 1;
                        inputPos = ++matchedInput;
                    }
                    else
                    {
                        return false;
                    }
                }

                // Trailing stars match nothing, so "ab*" still matches "ab".
                while (*patternPos == '*')
                {
                    patternPos++;
                }

                return patternPos == patternEnd;
            }
        }
    }
}
