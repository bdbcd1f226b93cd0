using System;

/// <summary>
/// The settings both readers are opened with: the encoding, the delimiter characters, and the
/// counts of lines to skip and of lines to check (0 = no limit).
/// </summary>
public struct ReaderState {
	public System.Text.Encoding Encoding;
	public char[] Delimiters; 
	public int SkipLinesCount;
	public int LinesOfInterestCount;
}
