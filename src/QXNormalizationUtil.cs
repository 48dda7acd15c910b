/*
 * Reduces names to a compact comparison key and offers Unicode comparison and hashing helpers.
 * SanitizeInput strips punctuation, normalizes the text, removes words found in a case-insensitive
 * blacklist and drops all whitespace. The blacklist is static, so changes made through the Add and
 * Clear methods affect every later call in the process.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CYTEVIO;

public static class QXNormalizationUtil
{
    // Case-insensitive and Thai-friendly set for industry/legal/org type suffixes
    private static readonly HashSet<string> BlacklistedWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "จำกัด", "น.ส.", "บริษัท", "มหาชน", "หจก.", "CO.,LTD.", "MR.", "MS.","ห้างหุ้นส่วนจำกัด"
        };

    public static void ClearBlacklistedWords()
    {
        BlacklistedWords.Clear();
    }

    public static void AddBlacklistedWord(string[] words)
    {
        foreach(string word in words)
        {
            BlacklistedWords.Add(word);
        }
    }

    public static void AddBlacklistedWord(string word)
    {
        if(!string.IsNullOrWhiteSpace(word))
        {
            BlacklistedWords.Add(word);
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only input is returned as given, without trimming. Example: "ABC
    /// CO.,LTD." loses its punctuation and becomes "ABC COLTD". The blacklist entry "CO.,LTD.",
    /// stripped the same way, matches "COLTD", and removing it along with the whitespace leaves
    /// "ABC".
    /// </summary>
    public static string SanitizeInput(string input,bool stripAccents = false)
    {
        if (string.IsNullOrWhiteSpace(input))
            return input;

        input = input.Trim();

        // 1. Clean up noisy/unwanted characters before normalization
        var charRemovals = new List<string>
        {
            ".", ",", "(", ")", "&", "-", "#", "/"
        };

        foreach (var ch in charRemovals)
            input = input.Replace(ch, ""); // Use Replace, not Trim, for mid-string removal

        // 2. Unicode normalization (important for Thai or accented Latin)
        input = stripAccents ? RemoveDiacritics(input) : GetNormalizedString(input);

        // 3. Remove words using regex, with word boundaries, case-insensitive, and “whole word” only
        string removalPattern = $@"\b({string.Join("|", BlacklistedWords.Select(w => Regex.Escape(charRemovals.Aggregate(w, (s, ch) => s.Replace(ch, "")))))})\b";
        // The pattern is rebuilt from the current blacklist on every call, with each word escaped
        // and matched only between word boundaries.
        var output = Regex.Replace(input, removalPattern, "", RegexOptions.IgnoreCase);

        // 4. Remove all whitespace (e.g. left after removing words)
        output = Regex.Replace(output, @"\s+", "");

        return output;
    }

    public static string GetNormalizedString(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;
        return input.Normalize(NormalizationForm.FormC);
    }

    public static string RemoveDiacritics(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        // FormD splits letters from their combining marks, so dropping NonSpacingMark characters
        // removes accents and "é" becomes "e". Thai vowel and tone marks are in that category as
        // well and are dropped too.
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();

        foreach (var c in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            if (category != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }


    public static bool IsEquivalent(string str1, string str2)
    {
        // Two nulls are equal and one null is not; otherwise both strings are composed to FormC
        // and compared ordinally, with case counting.
        if (str1 == null || str2 == null)
            return str1 == str2;

        return string.Equals(
            str1.Normalize(NormalizationForm.FormC),
            str2.Normalize(NormalizationForm.FormC),
            StringComparison.Ordinal
        );
    }

    /// <summary>
    /// Produces the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters, and null or empty
    /// input gives an empty string.
    /// </summary>
    public static string Hash(string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(input);
        var resultBytes = sha256.ComputeHash(bytes);

        return BitConverter.ToString(resultBytes).Replace("-", "").ToLowerInvariant();
    }


}
