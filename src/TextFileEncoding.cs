/*
 * Turns file bytes into text and back while keeping the encoding, so a file can be saved the way
 * it was read. Decode and TryDecodeStrict both try a byte-order mark first, then strict UTF-8,
 * then Shift_JIS. Decode reads Shift_JIS leniently as its last resort, while TryDecodeStrict
 * rejects bytes that Shift_JIS cannot decode. Encode writes text in the stored encoding and
 * prepends that encoding's preamble. RegisterProviders has to run before any Shift_JIS use,
 * because that code page comes from the registered provider.
 */
using System.Text;

namespace IxviNor;

/// <summary>ファイルの内容を読み込んだ結果。本文、文字コードと、その表示名。</summary>
public sealed record DecodedText(string Text, Encoding Encoding, string EncodingName);

/// <summary>
/// テキストファイルの文字コードの判定と変換。BOM があればそれに従い、なければ UTF-8、
/// UTF-8 として正しくなければ Shift_JIS とみなす。
/// </summary>
public static class TextFileEncoding
{
    private const int ShiftJisCodePage = 932;

    /// <summary>Shift_JIS などのコードページを使えるようにする。</summary>
    public static void RegisterProviders()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>新しい文書の文字コード(BOM なしの UTF-8)。</summary>
    public static Encoding CreateDefaultEncoding() => new UTF8Encoding(false);

    /// <summary>最初の改行で改行コードを判定する。改行がなければ "CRLF"。</summary>
    public static string DetectLineEnding(string text)
    {
        // For example, "a" CR LF "b" finds index 1 followed by LF and gives CRLF, while "a" CR "b"
        // gives CR. A lone CR at the very end also gives CR.
        int index = text.IndexOfAny(['\r', '\n']);
        if (index < 0)
        {
            return "CRLF";
        }
        if (text[index] == '\n')
        {
            return "LF";
        }
        return index + 1 < text.Length && text[index + 1] == '\n' ? "CRLF" : "CR";
    }

    /// <summary>文字コードを判定して読む。失敗せず、判定できなければ Shift_JIS として読む。</summary>
    public static DecodedText Decode(byte[] data)
    {
        if (TryDecodeBom(data, out DecodedText? decoded) || TryDecodeUtf8(data, out decoded))
        {
            return decoded!;
        }
        Encoding shiftJis = Encoding.GetEncoding(ShiftJisCodePage);
        return new DecodedText(shiftJis.GetString(data), shiftJis, "Shift_JIS");
    }

    /// <summary>
    /// 文字コードを判定して読む。BOM 付き、正しい UTF-8、正しい Shift_JIS のいずれでもなければ false。
    /// </summary>
    public static bool TryDecodeStrict(byte[] data, out DecodedText? decoded)
    {
        if (TryDecodeBom(data, out decoded) || TryDecodeUtf8(data, out decoded))
        {
            return true;
        }
        try
        {
            // The exception fallback makes invalid bytes throw instead of becoming replacement
            // characters. The stored encoding uses the default fallback, since Encode sets its
            // own.
            Encoding shiftJis = Encoding.GetEncoding(ShiftJisCodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            decoded = new DecodedText(shiftJis.GetString(data), Encoding.GetEncoding(ShiftJisCodePage), "Shift_JIS");
            return true;
        }
        catch (DecoderFallbackException)
        {
            decoded = null;
            return false;
        }
    }

    /// <summary>
    /// 文字コードで書き出す。読み込んだファイルに BOM があれば付ける。
    /// 文字コードで表せない文字があれば <see cref="EncoderFallbackException" /> を投げる。
    /// </summary>
    public static byte[] Encode(string text, Encoding encoding)
    {
        // Encodings from GetEncoding and the static properties are read-only, so the fallback is
        // set on a clone. Unmappable characters then throw instead of being replaced silently.
        Encoding strict = (Encoding)encoding.Clone();
        strict.EncoderFallback = EncoderFallback.ExceptionFallback;
        // The preamble comes from the given encoding. UTF8Encoding(true) and Encoding.Unicode give
        // a BOM, while BOM-less UTF-8 and Shift_JIS give none.
        byte[] preamble = encoding.GetPreamble();
        byte[] body = strict.GetBytes(text);
        return preamble.Length == 0 ? body : [.. preamble, .. body];
    }

    private static bool TryDecodeBom(byte[] data, out DecodedText? decoded)
    {
        decoded = null;
        // The BOM bytes are skipped by offset. The UTF-8 case records UTF8Encoding(true), so
        // Encode writes the BOM back on save.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            decoded = new DecodedText(Encoding.UTF8.GetString(data, 3, data.Length - 3), new UTF8Encoding(true), "UTF-8 (BOM)");
        }
        else if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            decoded = new DecodedText(Encoding.Unicode.GetString(data, 2, data.Length - 2), Encoding.Unicode, "UTF-16 LE");
        }
        else if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            decoded = new DecodedText(Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2), Encoding.BigEndianUnicode, "UTF-16 BE");
        }
        return decoded != null;
    }

    private static bool TryDecodeUtf8(byte[] data, out DecodedText? decoded)
    {
        try
        {
            // The second argument makes invalid bytes throw, which is what sends non-UTF-8 files
            // on to Shift_JIS. Pure ASCII and empty data are valid UTF-8 and stop here.
            string text = new UTF8Encoding(false, true).GetString(data);
            decoded = new DecodedText(text, CreateDefaultEncoding(), "UTF-8");
            return true;
        }
        catch (DecoderFallbackException)
        {
            decoded = null;
            return false;
        }
    }
}
