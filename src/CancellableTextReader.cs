using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

/// <summary>
/// CSV record reader over a file: CsvTextReader supplies the physical lines and CsvLineParser
/// turns them into records, reading on while a quoted field spans lines.
/// </summary>
public sealed class CancellableTextReader : CsvLineParser, IDisposable {
	private CsvTextReader reader ;
	private CancellableTextReader(CsvTextReader reader, char[] separators, bool allowBareQuotes, CancellationToken cancellationToken) : base(separators, allowBareQuotes, true, cancellationToken) {
		this.reader = reader;
	}
	public static CancellableTextReader OpenWithEncoding(string path, Encoding encoding, char[] separators, bool allowBareQuotes, CancellationToken cancellationToken) {
		return new CancellableTextReader(CsvTextReader.OpenFile(path, encoding, cancellationToken), separators, allowBareQuotes, cancellationToken);
	}
	public void Dispose() {
		this.reader.Dispose();
	}
	protected override string ReadNextChunk(int maxLength, out string lineEnding) {
		bool hasQuotes;
		return this.reader.ReadLineCore(maxLength, out lineEnding, out hasQuotes);
	}
	/// <summary>
	/// Reads one record; tail receives the raw text consumed for it, or the text after the stored
	/// fields when maxFields (0 = no limit) cut it. Both are null at end of input.
	/// </summary>
	public List<string> ReadListWithTail(int maxFields, out string tail) {
		string lineEnding;
		string line = ReadNextChunk(0, out lineEnding);
		int restStart;
		List<string> fields = ParseFields(ref line, ref lineEnding, 0, maxFields, out restStart);
		tail = restStart < 0 ? line : line.Substring(Math.Min(restStart, line.Length));
		return fields;
	}
}
