/*
 * xUnit tests of the three MARC21Unicode decoders. They check that the non-sorting markers are
 * removed, written as entities or raw, decimal or hex, with or without leading zeros. They also
 * check that entities are decoded, that null input gives an empty result, and which exceptions
 * malformed or unencodable input raises.
 */
using System;
using System.Linq;
using System.Text;
using Alnobex;
using Xunit;

public class AlnobexTests
{
    [Fact]
    public void DecodeToWindows1252_ComposesAndRemovesNonSortingMarkers()
    {
        // A decomposed e + combining acute, an entity and both markers.
        byte[] input = Encoding.UTF8.GetBytes("&#152;The&#x009c; Cafe\u0301 &eacute;");
        byte[] output = MARC21Unicode.DecodeToWindows1252(input);
        // Trace: both markers vanish, and "e" plus the combining acute is composed into 0xE9.
        // "&eacute;" also becomes 0xE9, so the output ends with 0xE9, a space and 0xE9.
        Assert.Equal(new byte[] { (byte)'T', (byte)'h', (byte)'e', (byte)' ', (byte)'C', (byte)'a', (byte)'f', 0xE9, (byte)' ', 0xE9 }, output);
    }
}

public class AlnobexDecodeTests
{
    [Fact]
    public void DecodeToUTF8_StripsTheBomAndDecodesEntities()
    {
        // The leading EF BB BF is the UTF-8 byte order mark and must not reach the output. The raw
        // U+009C at the end is a marker and is dropped too.
        byte[] input = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("&#0152;Le &amp; \u00e9t\u00e9\u009c")).ToArray();
        Assert.Equal("Le & \u00e9t\u00e9", Encoding.UTF8.GetString(MARC21Unicode.DecodeToUTF8(input)));
        // Null input gives an empty array rather than an exception.
        Assert.Empty(MARC21Unicode.DecodeToUTF8(null));
    }

    [Fact]
    public void DecodeAsciiEntities_RemovesMarkersAndDecodes()
    {
        Assert.Equal("The \u00e9t\u00e9", MARC21Unicode.DecodeAsciiEntities("&#x0098;The &#156;&eacute;t&#233;"));
        // Null gives the empty string here.
        Assert.Equal("", MARC21Unicode.DecodeAsciiEntities(null));
    }

    [Fact]
    public void ErrorPaths()
    {
        // Malformed UTF-8, a lone continuation byte and a truncated sequence.
        Assert.ThrowsAny<ArgumentException>(() => MARC21Unicode.DecodeToUTF8(new byte[] { 0x41, 0x80 }));
        // 0xC3 opens a two-byte UTF-8 sequence that never gets its second byte.
        Assert.ThrowsAny<ArgumentException>(() => MARC21Unicode.DecodeToWindows1252(new byte[] { 0x41, 0xC3 }));
        // Windows-1252 has no CJK characters.
        Assert.Throws<EncoderFallbackException>(() => MARC21Unicode.DecodeToWindows1252(Encoding.UTF8.GetBytes("\u4e2d")));
        // Input that is not plain ASCII, such as this é, is rejected instead of decoded.
        Assert.Throws<ArgumentException>(() => MARC21Unicode.DecodeAsciiEntities("caf\u00e9"));
    }
}
