/*
 * Maps TextEncoding enum names to Encoding objects: option parsing checks a name with
 * IsEncodingName, converts it with ParseEncoding, lists the valid names in error messages, and
 * then calls GetEncoding.
 */
using System;
using System.Text;
using CompareCsvParsing.Utils;

public static class EncodingHelper
{
    #region GetEncodingNames
    public static string[] GetEncodingNames()
    {
        return Enum.GetNames(typeof(TextEncoding));
    }
    #endregion

    #region ParseEncoding
    public static TextEncoding ParseEncoding(string value)
    {
        return (TextEncoding)Enum.Parse(typeof(TextEncoding), value);
    }
    #endregion

    #region IsEncodingName
    public static bool IsEncodingName(string value)
    {
        TextEncoding result;
        // Enum parsing is case-sensitive here, so "utf8" is rejected while "UTF8" is accepted.
        return Enum.TryParse<TextEncoding>(value, out result);
    }
    #endregion

    #region GetEncoding
    public static Encoding GetEncoding(TextEncoding value, Nullable<int> ansiCodePage)
    {
        switch (value)
        {
            case TextEncoding.ASCII: return Encoding.ASCII;
            case TextEncoding.ANSI:
                // Without an explicit code page, ANSI uses the current UI culture's ANSI code
                // page. In both cases, characters that cannot be mapped are replaced with resource
                // strings instead of causing an exception.
                if (!ansiCodePage.HasValue)
                {
                    return Encoding.GetEncoding(System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.ANSICodePage, new EncoderReplacementFallback(ResourceStrings.GetString(-1915541547)), new DecoderReplacementFallback(ResourceStrings.GetString(-1915541563)));
                }
                else
                {
                    return Encoding.GetEncoding(ansiCodePage.Value, new EncoderReplacementFallback(ResourceStrings.GetString(-1915541547)), new DecoderReplacementFallback(ResourceStrings.GetString(-1915541563)));
                }
            case TextEncoding.Unicode: return Encoding.Unicode;
            case TextEncoding.BigEndianUnicode: return Encoding.BigEndianUnicode;
            case TextEncoding.UTF32: return Encoding.UTF32;
            case TextEncoding.UTF8: return Encoding.UTF8;
            case TextEncoding.UTF7: return Encoding.UTF7;
            // Values outside the listed members fall back to a new ASCII encoding.
            default: return new ASCIIEncoding();
        }
    }
    #endregion
}
