/*
 * Splits a progress message into its base text, a trailing item count and a flag for whether it
 * should animate. It rebuilds animated text with one to three cycling dots plus the count. Both
 * methods fall back to the default collecting message for blank input.
 */
using System;

namespace BRIRETO.Services
{
    public static class OidCollectionStatusTextFormatter
    {
        public static OidCollectionProgressText ParseProgressText(string? statusText)
        {
            var normalized = string.IsNullOrWhiteSpace(statusText) ? "OID 수집중" : statusText.Trim();
            var count = ExtractTrailingCount(normalized, out var textWithoutCount);
            var baseText = TrimTrailingDots(textWithoutCount);
            // Text counts as in progress, and so animated, when the base ends with the character 중
            // or contains it followed by a space.
            var isAnimated = baseText.EndsWith("중", StringComparison.Ordinal) ||
                             baseText.IndexOf("중 ", StringComparison.Ordinal) >= 0;

            return new OidCollectionProgressText(baseText, normalized, count, isAnimated);
        }

        public static string FormatAnimatedText(string? baseText, int dotStep, int? count = null)
        {
            var normalizedBase = string.IsNullOrWhiteSpace(baseText) ? "OID 수집중" : TrimTrailingDots(baseText.Trim());
            // dotStep cycles the dot count: 0 gives one dot, 1 two, 2 three and 3 one again, and
            // negatives use their absolute value. Example: base "OID 수집중...", step 4 and count 12
            // give "OID 수집중.. 12개".
            var dots = new string('.', Math.Abs(dotStep) % 3 + 1);

            if (!count.HasValue)
            {
                return normalizedBase + dots;
            }

            return $"{normalizedBase}{dots} {count.Value}개";
        }

        private static int? ExtractTrailingCount(string text, out string textWithoutCount)
        {
            textWithoutCount = text;
            if (!text.EndsWith("개", StringComparison.Ordinal))
            {
                return null;
            }

            // end starts at the character just before the final 개 and walks back over spaces, then
            // digitEnd walks back over digits; if no digit was passed, there is no count.
            var end = text.Length - "개".Length - 1;
            while (end >= 0 && char.IsWhiteSpace(text[end]))
            {
                end--;
            }

            var digitEnd = end;
            while (digitEnd >= 0 && char.IsDigit(text[digitEnd]))
            {
                digitEnd--;
            }

            if (digitEnd == end)
            {
                return null;
            }

            // TryParse turns a digit run too long for int into no count instead of an exception.
            if (!int.TryParse(text.Substring(digitEnd + 1, end - digitEnd), out var count))
            {
                return null;
            }

            // Example: "수집 완료 - 12개" yields 12, and the prefix loses trailing spaces, dots,
            // brackets and dashes, leaving "수집 완료".
            textWithoutCount = text
                .Substring(0, digitEnd + 1)
                .TrimEnd(' ', '.', '(', ')', '-');

            return count;
        }

        private static string TrimTrailingDots(string text)
        {
            return text.Trim().TrimEnd('.').Trim();
        }
    }

    public sealed class OidCollectionProgressText
    {
        public OidCollectionProgressText(string baseText, string staticText, int? count, bool isAnimated)
        {
            BaseText = baseText;
            StaticText = staticText;
            Count = count;
            IsAnimated = isAnimated;
        }

        public string BaseText { get; }

        public string StaticText { get; }

        public int? Count { get; }

        public bool IsAnimated { get; }
    }
}
