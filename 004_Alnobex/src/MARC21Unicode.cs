using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Alnobex
{
    public static class MARC21Unicode
    {
        // UTF-8 decoding always rejects invalid input. BOM is removed if present.
        private static readonly UTF8Encoding Utf8Strict =
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        /// <summary>
        /// Strict fallbacks make GetBytes throw EncoderFallbackException for any character
        /// Windows-1252 cannot represent, rather than substituting '?'.
        /// </summary>
        private static readonly Encoding Windows1252Strict =
            Encoding.GetEncoding(
                1252,
                EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback);

        /// <summary>
        /// Matches decimal 152/156 and hex 98/9C with any leading zeros, e.g. &amp;#0152; or
        /// &amp;#x009c;, so padded forms are removed too.
        /// </summary>
        private static readonly Regex NonSortingEntities = new Regex(
            @"&#(?:0*152|0*156|[xX]0*98|[xX]0*9[Cc]);",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static byte[] DecodeToWindows1252(byte[] inputUtf8)
        {
            string normalized = DecodeAndNormalizeUtf8(inputUtf8);
            // Runs after NFC, so a decomposed e plus combining acute becomes U+00E9 and encodes; a
            // character with no composed form in 1252 still throws.
            return Windows1252Strict.GetBytes(normalized);
        }

        public static byte[] DecodeToUTF8(byte[] inputUtf8)
        {
            string normalized = DecodeAndNormalizeUtf8(inputUtf8);
            return Utf8Strict.GetBytes(normalized);
        }

        // Explicit ASCII-only API:
        // - Input must be a managed string whose characters are all <= U+007F.
        // - Removes &#152; &#156; &#x0098; &#x009C;.
        // - Decodes HTML entities including named entities such as &eacute; and numeric entities.
        // - U+0098 and U+009C are also removed if already present as literal control characters.
        // - Does not transcode UTF-8 byte arrays. Use DecodeToWindows1252 or DecodeToUTF8 for bytes.
        public static string DecodeAsciiEntities(string inputAscii)
        {
            if (string.IsNullOrEmpty(inputAscii))
            {
                return string.Empty;
            }

            // Checked before decoding, so references may still yield non-ASCII output, e.g.
            // &eacute; becomes U+00E9.
            foreach (char c in inputAscii)
            {
                // This rejects all non-ASCII characters, including U+00E9, U+0098, and U+009C.
                if (c > '\u007F')
                {
                    throw new ArgumentException(
                        "DecodeAsciiEntities accepts ASCII input only. Use DecodeToWindows1252 or DecodeToUTF8 for UTF-8 bytes.",
                        nameof(inputAscii));
                }
            }

            return DecodeNormalizeText(inputAscii);
        }

        private static string DecodeAndNormalizeUtf8(byte[] inputUtf8)
        {
            // Null and empty input both yield an empty string, so the public byte methods return
            // an empty array.
            if (inputUtf8 == null || inputUtf8.Length == 0)
            {
                return string.Empty;
            }

            // Throws ArgumentException for malformed UTF-8 byte sequences.
            // Incomplete sequences at the end also throw here.
            string text = Utf8Strict.GetString(inputUtf8);

            // Strip a BOM if present. Interior U+FEFF remains a normal character.
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }

            return DecodeNormalizeText(text);
        }

        /// <summary>
        /// Order matters: removing marker entities before HtmlDecode keeps them from becoming
        /// literal controls, and NFC runs last so decoded references such as &amp;eacute; are
        /// composed as well.
        /// </summary>
        private static string DecodeNormalizeText(string text)
        {
            // Remove numeric nonsorting markers first, as entities.
            text = NonSortingEntities.Replace(text, string.Empty);

            // Decode character references, including named entities such as &eacute;.
            text = WebUtility.HtmlDecode(text);

            // Remove the nonsorting C1 controls if still present as real controls.
            text = text
                .Replace("\u0098", string.Empty)
                .Replace("\u009C", string.Empty);

            // Normalize output to precomposed NFC.
            return text.Normalize(NormalizationForm.FormC);
        }
    }
}
