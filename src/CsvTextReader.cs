/*
 * Reads lines from a file or a string through a fixed char buffer, returning each line without its
 * terminator. It also reports which terminator ended the line and whether a quote appeared.
 * ReadLineCore does all the reading; the skip and multi-line helpers call it repeatedly and share
 * its buffer position, so calls consume the input in order. Lines longer than maxLength raise
 * CsvException.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

internal sealed class CsvTextReader : IDisposable {
	private TextReader reader;
	private StringBuilder lineBuilder;
	private int bufferSize = 0;
	private char[] buffer ;
	private int count = 0;
	private int position = 0;

	private CancellationToken cancellationToken = default(CancellationToken);

	private CsvTextReader(TextReader reader, Encoding encoding, CancellationToken cancellationToken) {
		if (reader == null) {
			throw new ArgumentNullException(ResourceStrings.GetString(-1915543164));
		}
		this.reader = reader;
		// The buffer holds as many chars as 1024 bytes can decode to in the given encoding.
		this.bufferSize = encoding.GetMaxCharCount(1024);
		this.buffer = new char[this.bufferSize];
		this.count = 0;
		this.position = 0;
		this.lineBuilder = new StringBuilder(1024);
		this.cancellationToken = cancellationToken;
	}
	public static CsvTextReader OpenFile(string path, Encoding encoding, CancellationToken cancellationToken) {
		FileHelpers.ValidatePath(path, true);
		return new CsvTextReader(new StreamReader(FileHelpers.OpenReadStream(path), encoding, false, 1024), encoding, cancellationToken);
	}
	public static CsvTextReader FromString(string text, CancellationToken cancellationToken) {
		return new CsvTextReader(new StringReader(text), Encoding.Unicode, cancellationToken);
	}

	public void Dispose() {
		this.reader.Dispose();
	}

	public bool IsEndOfStream() {
		// True only when the buffered chars are used up and the reader has nothing more to give.
		return (this.position == this.count & this.reader.Peek() == -1);
	}
	private int FillBuffer() {
		this.position = 0;
		this.count = this.reader.Read(this.buffer, 0, this.bufferSize);
		return this.count;
	}
	public void SkipLines(int lineCount, int maxLength) {
		if (lineCount <= 0) {
			return;
		}
		string line;
		// Skipped lines still count against maxLength, and skipping stops early at the end of
		// input.
		do {
			string lineEnding;
			bool hasQuotes;
			line = this.ReadLineCore(maxLength, out lineEnding, out hasQuotes);
			lineCount -= 1;
		} while (!(lineCount <= 0 || line == null));
	}

	public string SkipAndReadLine(int lineCount, int maxLength) {
		this.SkipLines(lineCount, maxLength);
		string lineEnding;
		bool hasQuotes;
		return this.ReadLineCore(maxLength, out lineEnding, out hasQuotes);
	}

	public string ReadLines(int lineCount, int maxLength) {
		if (lineCount <= 0) {
			return string.Empty;
		}
		StringBuilder result = new StringBuilder();
		string lineEnding;
		bool hasQuotes;
		string line;
		// The count is decremented before each read, so lineCount 2 reads at most two lines, each
		// followed by its own ending.
		while ((lineCount -= 1) >= 0 && (line = this.ReadLineCore(maxLength, out lineEnding, out hasQuotes)) != null) {
			result.Append(line);
			result.Append(lineEnding);
		}
		return result.ToString();
	}
	public string ReadLine(int maxLength) {
		string lineEnding;
		bool hasQuotes;
		// At the end of input the line is null and the ending is empty, so this returns an empty
		// string, not null.
		return this.ReadLineCore(maxLength, out lineEnding, out hasQuotes) + lineEnding;
	}

	public string ReadLineCore(int maxLength, out string lineEnding, out bool hasQuotes) {
		if (cancellationToken.IsCancellationRequested) {
			throw new OperationCanceledException(cancellationToken);
		}
		lineEnding = string.Empty;
		hasQuotes = false;
		// null is returned only when no buffered chars remain and a refill reads nothing.
		if (this.position == this.count && this.FillBuffer() == 0) {
			return null;
		}
		this.lineBuilder.Clear();
		int builtLength = 0;
		do {
			if(cancellationToken.IsCancellationRequested){
				throw new OperationCanceledException(cancellationToken);
			}
			int index = this.position;
			do {
				char ch = this.buffer[index];
				// The check runs before each character other than a terminator is taken, so a line
				// of exactly maxLength characters is accepted.
				if (maxLength > 0 && builtLength + (index - this.position) == maxLength && ch != '\r' && ch != '\n') {
					throw new CsvException(maxLength);
				}
				if (ch == '\r' || ch == '\n') {
					string line;
					// builtLength is non-zero only when the line spans an earlier buffer fill;
					// otherwise the string is taken straight from the buffer.
					if (builtLength > 0) {
						if (builtLength + (index - this.position) > 1073741823) {
							throw new CsvException(1073741823);
						}
						this.lineBuilder.Append(this.buffer, this.position, index - this.position);
						builtLength += index - this.position;
						line = this.lineBuilder.ToString();
					} else {
						line = new string(this.buffer, this.position, index - this.position);
					}
					this.position = index + 1;
					if (ch == '\n') {
						lineEnding = ResourceStrings.GetString(-1915543159);
					} else if ((this.position < this.count || this.FillBuffer() > 0) && this.buffer[this.position] == '\n') {
						this.position += 1;
						lineEnding = ResourceStrings.GetString(-1915543119);
					} else {
						lineEnding = ResourceStrings.GetString(-1915543112);
					}
					return line;
				} else if (ch == '\"') {
					hasQuotes = true;
				}
				index += 1;
			} while (index < this.count);
			// No terminator was found in this fill, so the rest of the buffer is kept in
			// lineBuilder and the next fill is scanned. When input ends, the collected text is
			// returned as the last line with an empty ending.
			int tailLength = this.count - this.position;
			this.lineBuilder.Append(this.buffer, this.position, tailLength);
			builtLength += tailLength;
		} while (!(this.FillBuffer() <= 0));
		return this.lineBuilder.ToString();
	}

}
