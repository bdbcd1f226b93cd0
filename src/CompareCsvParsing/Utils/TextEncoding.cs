/*
 * Names the text encodings a file can be detected or read as.
 */
namespace CompareCsvParsing.Utils {
	public enum TextEncoding {
		ASCII,
		ANSI,
		Unicode,
		BigEndianUnicode,
		UTF32,
		UTF7,
		UTF8
	}
}
