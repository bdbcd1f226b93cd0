using System.Collections.Generic;
using System.Text;

/// <summary>
/// Splits an already complete line into fields, handling quotes, doubled quotes and multi-character
/// separators. The result list is reused on each Split call.
/// </summary>
public sealed class CsvFieldSplitter {
	private char[] separators ;
	private char decimalSeparator ;
	private string error ;
	private List<string> fields ;
	private StringBuilder fieldBuilder = new StringBuilder(32767);
	public System.Globalization.CultureInfo Culture ;
	public CsvFieldSplitter(char[] separators, char decimalSeparator = '.') {
		this.SetSeparators(separators);
		this.SetDecimalSeparator(decimalSeparator);
		this.Culture = FileHelpers.GetCulture(decimalSeparator);
		this.SetFields(new List<string>());
	}

	private char[] GetSeparators() {
		return this.separators;
	}
	private void SetSeparators(char[] value) {
		this.separators = value;
	}
	public char GetDecimalSeparator() {
		return this.decimalSeparator;
	}
	private void SetDecimalSeparator(char value) {
		this.decimalSeparator = value;
	}
	public string GetError() {
		return this.error;
	}
	private void SetError(string value) {
		this.error = value;
	}
	public List<string> GetFields() {
		return this.fields;
	}
	private void SetFields(List<string> value) {
		this.fields = value;
	}
	public void Split(string line) {
		this.SetError(string.Empty);
		this.GetFields().Clear();
		this.fieldBuilder.Clear();
		if (string.IsNullOrEmpty(line)) {
			return;
		}
		// With no separators, the whole line becomes a single field.
		if (this.GetSeparators().Length == 0) {
			this.fieldBuilder.Append(line);
			this.AddField(false);
			return;
		}
		int pendingSpaces, index;
		bool inQuotes, quotePending, atFieldStart;
		char ch;
		bool skipSeparator;
		int k;
		bool quoteClosed;
		bool isSeparator;
		// When the first separator character is a quote or a space, that character is not treated
		// specially and is matched as a separator.
		bool quoteIsSeparator = this.GetSeparators().Length >= 1 && this.GetSeparators()[0] == '"';
		bool spaceIsSeparator = this.GetSeparators().Length >= 1 && this.GetSeparators()[0] == ' ';
		inQuotes = false;
		quoteClosed = false;
		quotePending = false;
		atFieldStart = true;
		pendingSpaces = 0;
		skipSeparator = false;
		index = 0;
		do {
			ch = line[index];
			if (ch == '\"' && !quoteIsSeparator) {
				//if it is a quote we have to check if quotes are in embeded in " ".. " which is to be taken as ".. "
				if (atFieldStart && !inQuotes) {
					//This is opening quote
					inQuotes = true;
					quotePending = false;
					quoteClosed = false;
				} else if (inQuotes) {
					// A quote that closes a quoted section sets quotePending. If another quote
					// comes right after, they form one literal quote and the section stays open.
					if (quotePending) {
						//We know that there was already a 
						//quote
						this.fieldBuilder.Append('\"');
						quotePending = false;
						quoteClosed = false;
					} else {
						//There may be a Closing quote
						if (pendingSpaces > 0) {
							this.AppendSpaces(pendingSpaces);
							pendingSpaces = 0;
						}
						//WE know that there was no previous quote as its part 
						//of if condition
						quotePending = true;
						quoteClosed = true;
					}
				} else {
					if (pendingSpaces > 0) {
						this.AppendSpaces(pendingSpaces);
						pendingSpaces = 0;
					}
					//This is to handle escapted quote without any enclosing 
					//quote
					this.fieldBuilder.Append(ch);
					inQuotes = false;
				}
				atFieldStart = false;
				skipSeparator = false;
				index += 1;
			} else if (ch == ' ' && !spaceIsSeparator) {
				if (inQuotes) {
					this.fieldBuilder.Append(ch);
					atFieldStart = false;
				} else if (!atFieldStart) {
					pendingSpaces += 1;
				}
				quotePending = false;
				skipSeparator = false;
				index += 1;
			} else if (ch == this.GetSeparators()[0] && !skipSeparator) {
				isSeparator = true;
				for (k = 1; k <= this.GetSeparators().Length - 1; k++) {
					if (index + k > line.Length - 1) {
						// It has possibility to get runtime error on next step if no checking is performed here
						isSeparator = false;
						break;
					}
					if (line[index + k] != this.GetSeparators()[k]) {
						//compare order is 0,1.. 
						isSeparator = false;
						break;
					}
				}
				if (isSeparator) {
					// Inside quotes that have not yet closed, the separator is copied into the
					// field as text.
					if (!(!inQuotes || quoteClosed)) {
						//We are inside the quotes, so this is not a separator
						if (pendingSpaces > 0) {
							this.AppendSpaces(pendingSpaces);
							pendingSpaces = 0;
						}
						this.fieldBuilder.Append(this.GetSeparators());
						atFieldStart = false;
					} else {
						this.AddField(false);
						// After a field is truncated, splitting stops and the fields added so far
						// are kept.
						if(!string.IsNullOrEmpty(this.GetError())){
							return;
						}
						atFieldStart = true;
						inQuotes = false;
						quoteClosed = false;
						pendingSpaces = 0;
					}
					quotePending = false;
					index += this.GetSeparators().Length;
					skipSeparator = false;
				} else {
					skipSeparator = true;
				}
			} else {
				if (pendingSpaces > 0) {
					this.AppendSpaces(pendingSpaces);
					pendingSpaces = 0;
				}
				this.fieldBuilder.Append(ch);
				atFieldStart = false;
				quotePending = false;
				skipSeparator = false;
				index += 1;
			}
		} while (index <= line.Length - 1);
		// The final field is added, even when it is empty after a trailing separator.
		this.AddField(true);
	}
	private void AddField(bool isLast) {
		if (this.fieldBuilder.Length > 32767) {
			this.fieldBuilder.Remove(32767, (this.fieldBuilder.Length - 32767));
			this.SetError(ResourceStrings.GetString(-1915543092));
		}
		this.GetFields().Add(this.fieldBuilder.ToString() );
		this.fieldBuilder.Clear();
	}
	private void AppendSpaces(int spaceCount) {
		for (int i = 0; i <= spaceCount - 1; i++) {
			this.fieldBuilder.Append(' ');
		}
	}
}
