using System.Globalization;
using System.Text;

namespace WelviNia.Tools
{
    public static class StringTools
    {
        /// <summary>A fresh random tag (32 hex digits).</summary>
        public static string GenerateRandomString() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// Lower-case ASCII letters and digits; accents are dropped and every other run of characters
        /// becomes one '-', so the result is safe in a file name or a URL.
        /// </summary>
        public static string ToUrlSlug(string text)
        {
            var sb = new StringBuilder();
            foreach (var c in (text ?? string.Empty).Normalize(NormalizationForm.FormD))
            {
                if (char.IsAsciiLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
                else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && sb.Length > 0 && sb[^1] != '-')
                    sb.Append('-');
            }
            return sb.ToString().TrimEnd('-');
        }
    }
}
