/*
 * Tests TextFileEncoding's detection of a byte array's encoding, its strict and lenient decoding,
 * its re-encoding and its line-ending detection. Decode returns a DecodedText whose Encoding,
 * passed back to Encode, reproduces the input bytes, with the BOM written or omitted as it was
 * found. Input that is not valid UTF-8 is decoded as Shift_JIS. TryDecodeStrict refuses bytes that
 * fit neither encoding, while Decode still returns text for them.
 */
using System.Text;
using IxviNor;

namespace IxviNor.Tests;

public class TextFileEncodingTests
{
    /// <summary>
    /// Runs once before the first test in this class. The tests call Encoding.GetEncoding(932),
    /// which on .NET Core needs a registered code-pages provider.
    /// </summary>
    static TextFileEncodingTests()
    {
        TextFileEncoding.RegisterProviders();
    }

    [Fact]
    public void Utf8WithBom_IsDecodedAndWrittenBackWithItsBom()
    {
        // EF BB BF is the UTF-8 BOM. Encode must emit it again for the byte-for-byte comparison to
        // hold.
        byte[] data = [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("# 見出し\r\n")];

        DecodedText decoded = TextFileEncoding.Decode(data);

        Assert.Equal("# 見出し\r\n", decoded.Text);
        Assert.Equal("UTF-8 (BOM)", decoded.EncodingName);
        Assert.Equal(data, TextFileEncoding.Encode(decoded.Text, decoded.Encoding));
    }

    [Theory]
    [InlineData("utf-16", "UTF-16 LE")]
    [InlineData("utf-16BE", "UTF-16 BE")]
    public void Utf16Boms_AreRecognized(string webName, string expectedName)
    {
        Encoding encoding = Encoding.GetEncoding(webName);
        // The preamble from GetPreamble is the BOM, so detection here rests on the BOM rather than
        // on the content.
        byte[] data = [.. encoding.GetPreamble(), .. encoding.GetBytes("本文")];

        DecodedText decoded = TextFileEncoding.Decode(data);

        Assert.Equal("本文", decoded.Text);
        Assert.Equal(expectedName, decoded.EncodingName);
    }

    [Fact]
    public void PlainUtf8_IsWrittenWithoutBom()
    {
        byte[] data = Encoding.UTF8.GetBytes("テキスト");

        DecodedText decoded = TextFileEncoding.Decode(data);

        Assert.Equal("UTF-8", decoded.EncodingName);
        // Without a BOM in the input, Encode must not add one.
        Assert.Equal(data, TextFileEncoding.Encode(decoded.Text, decoded.Encoding));
    }

    [Fact]
    public void InvalidUtf8_FallsBackToShiftJis()
    {
        // Shift_JIS bytes for this text are not valid UTF-8, so detection moves on to Shift_JIS.
        byte[] data = Encoding.GetEncoding(932).GetBytes("日本語のファイル");

        Assert.True(TextFileEncoding.TryDecodeStrict(data, out DecodedText? decoded));
        Assert.Equal("日本語のファイル", decoded!.Text);
        Assert.Equal("Shift_JIS", decoded.EncodingName);
        Assert.Equal("日本語のファイル", TextFileEncoding.Decode(data).Text);
    }

    [Fact]
    public void BytesThatAreNeitherUtf8NorShiftJis_AreRefusedStrictlyButStillDecoded()
    {
        byte[] data = [0x41, 0x81, 0x20, 0xFF];

        Assert.False(TextFileEncoding.TryDecodeStrict(data, out DecodedText? decoded));
        Assert.Null(decoded);
        // Where TryDecodeStrict returns false with a null result, Decode still produces text
        // labelled Shift_JIS.
        Assert.Equal("Shift_JIS", TextFileEncoding.Decode(data).EncodingName);
    }

    [Fact]
    public void Encode_CharacterTheEncodingCannotHold_Throws()
    {
        // Gets a Shift_JIS Encoding from Decode, then checks that Encode throws rather than
        // substituting for an emoji that code page lacks.
        Encoding shiftJis = TextFileEncoding.Decode(Encoding.GetEncoding(932).GetBytes("あ\xFF")).Encoding;

        Assert.Throws<EncoderFallbackException>(() => TextFileEncoding.Encode("絵文字 😀", shiftJis));
    }

    /// <summary>
    /// The first line break found decides the result: "a\nb\r\nc" gives LF although a CRLF follows,
    /// and text with no break gives CRLF.
    /// </summary>
    [Theory]
    [InlineData("a\r\nb\nc", "CRLF")]
    [InlineData("a\nb\r\nc", "LF")]
    [InlineData("a\rb\r\n", "CR")]
    [InlineData("改行なし", "CRLF")]
    public void DetectLineEnding_FirstLineBreakDecides(string text, string expected)
    {
        Assert.Equal(expected, TextFileEncoding.DetectLineEnding(text));
    }
}
