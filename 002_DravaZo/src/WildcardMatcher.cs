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
            return ((Character == PatternCharacter) || (Char.ToLowerInvariant(Character) == Char.ToLowerInvariant(PatternCharacter)));
        }
    }

    private static bool PatternIsMatch(string input,string pattern, bool caseSensitive)
    {
        if (input == null || String.IsNullOrEmpty(pattern)) return false;

        unsafe
        {
            fixed (char* pPattern = pattern, pInput = input)
            {
                char* patternEnd = pPattern + pattern.Length;
                char* inputEnd = pInput + input.Length;
                char* pattern2 = pPattern;
                char* input2 = pInput;
                char* matchedInput = input2;
                char* starOccurrence = null;
                while (input2 < inputEnd)
                {
                    var isMatch = *pattern2 == '?' || PatternMatchesCharacter(*pattern2, *input2, caseSensitive);
                    if (isMatch)
                    {
                        input2++;
                        pattern2++;
                        continue;
                    }

                    if (*pattern2 == '*')
                    {
                        starOccurrence = pattern2++;
                        matchedInput = input2;
                    }
                    else if (starOccurrence != null)
                    {
                        pattern2 = starOccurrence + 1;
                        input2 = ++matchedInput;
                    }
                    else
                    {
                        return false;
                    }
                }

                while (*pattern2 == '*')
                {
                    pattern2++;
                }

                return pattern2 == patternEnd;
            }
        }
    }
}
