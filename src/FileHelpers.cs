/*
 * Static helpers for file input: checking and resolving paths, opening a file for shared reading,
 * and building a number culture from a decimal separator. They also guess a file's text encoding
 * from its first bytes. DetectEncoding maps the Encoding found by GetFileEncoding onto the
 * TextEncoding values, and TryGetEncoding wraps it so any failure becomes false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using CompareCsvParsing.Utils;

public sealed class FileHelpers {
	public FileHelpers() {
	}

	public static void ValidatePath(string path, bool mustExist) {
		if (string.IsNullOrWhiteSpace(path)) {
			throw new Exception(ResourceStrings.GetString(-1915541910));
		}
		if (mustExist & !File.Exists(path)) {
			throw new FileNotFoundException(ResourceStrings.GetString(-1915541868), path);
		}
	}
	public static string ResolvePath(string path, string basePath) {
		if (string.IsNullOrWhiteSpace(path)) {
			throw new Exception(ResourceStrings.GetString(-1915541910));
		}
		if (Path.IsPathRooted(path)) {
			return path;
		}
		if (string.IsNullOrWhiteSpace(basePath)) {
			throw new Exception(ResourceStrings.GetString(-1915541886));
		}
		// A relative path is taken from the directory of basePath: 'in/a.csv' against
		// '/work/cfg.txt' gives '/work/in/a.csv'.
		return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(basePath), path));
	}
	public static FileStream OpenReadStream(string path) {
		// FileShare.ReadWrite lets the file be opened while other processes still have it open for
		// writing.
		return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
	}
	public static CultureInfo GetCulture(char decimalSeparator) {
		if(decimalSeparator == '.') {
			return CultureInfo.InvariantCulture;
		}
		if(decimalSeparator == ','){
			// Only '.' and ',' are accepted; ',' gets a culture whose number format takes its
			// separators from resource strings.
			NumberFormatInfo numberFormat = new NumberFormatInfo();
			numberFormat.NumberDecimalSeparator = ResourceStrings.GetString(-1915541847);
			numberFormat.NumberGroupSeparator = ResourceStrings.GetString(-1915541679);
			return new CultureInfo(string.Empty){
			    NumberFormat = numberFormat
			};
		}
		throw new ArgumentException(ResourceStrings.GetString(-1915541671) + decimalSeparator.ToString() + ResourceStrings.GetString(-1915541658));
	}
	public static bool TryGetEncoding(string path, out TextEncoding encoding) {
		try{
			encoding = DetectEncoding(path);
			return true;
		}catch(Exception){
			// Any failure, such as a missing file, gives false with ASCII as the value.
			encoding = TextEncoding.ASCII;
			return false;
		}
	}
	public static TextEncoding DetectEncoding(string path){
		ValidatePath(path, true);
		Encoding encoding = GetFileEncoding(path);
		if(encoding == Encoding.BigEndianUnicode){
			return TextEncoding.BigEndianUnicode;
		}
		if(encoding == Encoding.Unicode){
			return TextEncoding.Unicode;
		}
		// A type test is used because the big-endian UTF-32 result is a new instance, not
		// Encoding.UTF32.
		if(encoding is UTF32Encoding){
			return TextEncoding.UTF32;
		}
		if(encoding == Encoding.UTF8){
			return TextEncoding.UTF8;
		}
		if(encoding == Encoding.UTF7){
			return TextEncoding.UTF7;
		}
		// Encoding.Default and any other result fall back to ASCII.
		return TextEncoding.ASCII;
	}
	public static Encoding GetFileEncoding(string path)	{
		FileInfo info = new FileInfo(path);
		// Files under 5 bytes are not inspected, so a file holding only the three UTF-8 mark bytes
		// still gets Encoding.Default.
		if(info.Length < 5){
			return Encoding.Default;
		}
		byte[] bom = new byte[5];
		using(FileStream stream = OpenReadStream(path)){
			stream.Read(bom, 0, 5);
		}
		if(bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf){
			return Encoding.UTF8;
		}
		if(bom[0] == 0xfe && bom[1] == 0xff){
			return Encoding.BigEndianUnicode;
		}
		// This order matters: the UTF-32 little-endian mark FF FE 00 00 is tested before the
		// UTF-16 mark FF FE.
		if(bom[0] == 0xff && bom[1] == 0xfe && bom[2] == 0 && bom[3] == 0){
			return Encoding.UTF32;
		}
		if(bom[0] == 0xff && bom[1] == 0xfe){
			return Encoding.Unicode;
		}
		if(bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff){
			return new UTF32Encoding(true, true);
		}
		if(bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76){
			return Encoding.UTF7;
		}
		return Encoding.Default;
	}
}
