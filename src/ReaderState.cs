using System;

/// <summary>
/// Plain value holder for a buffer slice and its encoding.
/// </summary>
public struct ReaderState {
	public System.Text.Encoding Encoding;
	public char[] Buffer; 
	public int Offset;
	public int Count;
}
