using System;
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
        Assert.Equal(new byte[] { (byte)'T', (byte)'h', (byte)'e', (byte)' ', (byte)'C', (byte)'a', (byte)'f', 0xE9, (byte)' ', 0xE9 }, output);
    }
}
