/*
 * Splits one CSV record into fields with a character-by-character state machine. When a quoted
 * field runs past the end of a line, it joins the next physical line on. A derived class supplies
 * those lines through ReadNextChunk, which ReadContinuation calls. ParseFields keeps lastState
 * across calls, so once input has ended every later call returns null. It resets the error text on
 * each call and sets it when a field is truncated.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CompareCsvParsing.Utils;

public abstract class CsvLineParser {
	private char[] separators ;
	protected bool AllowBareQuotes ;
	protected bool AllowLineBreaks ;
	private ParseState lastState ;
	/// <summary>
	/// The same list instance is returned by every ParseFields call and cleared at the start of the
	/// next one, so callers must copy any fields they keep.
	/// </summary>
	private List<string> fields ;
	private StringBuilder currentField ;
	private string error ;
	private CancellationToken cancellationToken ;
	private enum TokenKind {
		NotFound = 0,
		TextData = 1,
		Escaper = 2,
		Separator = 3,
		NonEscapedSpace = 4,
		EndOfLine = 5
	}
	private enum ParseState {
		StartToken = 0,
		BeforeToken = 1,
		TextToken = 2,
		QuotedText = 3,
		SpacesToken = 4,
		NextToken = 5,
		Finish = 6
	}
	protected abstract string ReadNextChunk(int maxLength, out string lineEnding);
	protected CsvLineParser(char[] separators, bool allowBareQuotes, bool allowLineBreaks, CancellationToken cancellationToken) {
		if (separators == null) {
			throw new ArgumentNullException(ResourceStrings.GetString(-1915543323));
		}
		if (Array.IndexOf(separators, '\r') >= 0 || Array.IndexOf(separators, '\n') >= 0) {
			throw new Exception(ResourceStrings.GetString(-1915543314));
		}
		this.separators = separators;
		this.AllowBareQuotes = allowBareQuotes;
		this.AllowLineBreaks = allowLineBreaks;
		this.lastState = ParseState.StartToken;
		this.fields = new List<string>(25);
		this.currentField = new StringBuilder(1024);
		this.error = string.Empty;
		this.cancellationToken = cancellationToken;
	}
	public string GetError() {
		return this.error;
	}
	protected List<string> ParseFields(ref string line, ref string lineEnding, int maxLength, int maxFields, out int restStart) {
		// A limit of 0 means none: maxLength becomes the 1073741823 cap and maxFields becomes
		// int.MaxValue.
		if (maxLength == 0) {
			maxLength = 1073741823;
		}
		if (maxFields == 0) {
			maxFields = int.MaxValue;
		}
		restStart = -1;
		this.error = string.Empty;
		if (lastState == ParseState.Finish) {
			return null;
		}
		if (line == null) {
			lastState = ParseState.Finish;
			return null;
		}
		this.fields.Clear();
		currentField.Clear();
		ParseState state = ParseState.StartToken;
		TokenKind kind;
		int pos;
		char ch;
		int nextPos, separatorLength;
		int spaceCount = 0;
		separatorLength = this.separators.Length;
		pos = -1;
		bool fieldDone;
		int k, fieldCount = 0;
		while (state != ParseState.NextToken & state != ParseState.Finish) {
			if (cancellationToken.IsCancellationRequested) {
				throw new OperationCanceledException(cancellationToken);
			}
			pos += 1;
			ch = '\0';
			kind = TokenKind.NotFound;
			fieldDone = false;
			if (pos >= line.Length) {
				kind = TokenKind.EndOfLine;
			} else {
				ch = line[pos];
				// A separator is recognised only outside quoted text and only when all of its
				// characters match in order; with the separator ';;' on 'a;b', the lone ';' fails
				// the match and is kept as text.
				if (separatorLength > 0 && ch == this.separators[0] && state != ParseState.QuotedText) {
					bool isSeparator = true;
					if (separatorLength > 1) {
						//compare order is 0, 1 ...
						for (k = 1; k < separatorLength; k++) {
							nextPos = pos + k;
							if (nextPos >= line.Length || line[nextPos] != this.separators[k]) {
								isSeparator = false;
								break;
							}
						}
					}
					if (isSeparator) {
						kind = TokenKind.Separator;
						if (separatorLength > 1) {
							pos += separatorLength - 1;
						}
					}
				}
				if (kind == TokenKind.NotFound) {
					if (ch == '\"') {
						if (state == ParseState.QuotedText) {
							nextPos = pos + 1;
							// Inside quotes a doubled quote is one literal quote: pos moves past
							// the second one and a single quote is appended.
							if (nextPos < line.Length && line[nextPos] == '\"') {
								kind = TokenKind.TextData;
								pos += 1;
							} else {
								kind = TokenKind.Escaper;
							}
						} else if (!AllowBareQuotes && (state == ParseState.StartToken | state == ParseState.BeforeToken)) {
							kind = TokenKind.Escaper;
						} else {
							kind = TokenKind.TextData;
						}
					} else if (ch == ' ' & state != ParseState.QuotedText & separatorLength > 0) {
						kind = TokenKind.NonEscapedSpace;
					} else {
						if (state != ParseState.QuotedText & !AllowLineBreaks) {
							if (ch == '\r' || ch == '\n') {
								throw new Exception(ResourceStrings.GetString(-1915543388));
							}
						}
						kind = TokenKind.TextData;
					}
				}
			}
			if (kind == TokenKind.TextData) {
				if (state == ParseState.StartToken | state == ParseState.BeforeToken) {
					state = ParseState.TextToken;
				} else if (state == ParseState.SpacesToken) {
					// Held-back spaces are written only once more text follows, so leading and
					// trailing spaces of an unquoted field are dropped: ' a b ,' gives 'a b' and
					// then an empty field. After maxFields fields, characters are still scanned
					// but no longer collected.
					if (restStart < 0) {
						currentField.Append(' ', spaceCount);
					}
					state = ParseState.TextToken;
					spaceCount = 0;
				}
				if (restStart < 0) {
					currentField.Append(ch);
				}
			} else if (kind == TokenKind.Separator) {
				fieldDone = true;
				state = ParseState.BeforeToken;
			} else if (kind == TokenKind.EndOfLine & state == ParseState.QuotedText) {
				// A quoted field still open at the end of the line continues onto the next chunk,
				// unless the line already holds maxLength characters; in that case the field ends
				// here as it stands.
				if (line.Length == maxLength) {
					if (state != ParseState.StartToken) {
						fieldDone = true;
					}
					state = ParseState.NextToken;
				} else {
					string nextLine, nextEnding;
					nextLine = ReadContinuation(maxLength, line, lineEnding, out nextEnding);
					if (nextLine == null) {
						if (state != ParseState.StartToken) {
							fieldDone = true;
						}
						state = ParseState.Finish;
					} else {
						line = nextLine;
						lineEnding = nextEnding;
						// The joined line is rescanned from the same position, which now holds the
						// first character of the old line ending, so that ending becomes part of
						// the quoted field; the caller sees the joined line through the ref
						// parameters.
						pos -= 1;
					}
				}
			} else if (kind == TokenKind.EndOfLine) {
				// An empty or all-space record ends still in StartToken and yields no fields,
				// while a trailing separator leaves BeforeToken and yields a final empty field:
				// ',' gives two empty fields.
				if (state != ParseState.StartToken) {
					fieldDone = true;
				}
				state = ParseState.NextToken;
			} else if (kind == TokenKind.Escaper) {
				if (state == ParseState.StartToken | state == ParseState.BeforeToken) {
					state = ParseState.QuotedText;
				} else if (state == ParseState.QuotedText) {
					state = ParseState.TextToken;
				}
			} else if (kind == TokenKind.NonEscapedSpace) {
				if (!(state == ParseState.StartToken | state == ParseState.BeforeToken)) {
					if (state != ParseState.SpacesToken) {
						state = ParseState.SpacesToken;
						spaceCount = 0;
					}
					spaceCount += 1;
				}
			} else {
				throw new SystemException(ResourceStrings.GetString(-1915543249) + kind);
			}
			if (fieldDone && fieldCount < maxFields) {
				AddField();
				fieldCount += 1;
				// With maxFields 2 and separator ',' on 'a,b,c', the separator at index 3 ends the
				// second field, so restStart is 4, the start of 'c'.
				if(fieldCount == maxFields) {
					restStart = pos + 1;
				}
			}
		}
		lastState = state;
		return this.fields;
	}
	private string ReadContinuation(int maxLength, string line, string lineEnding, out string nextEnding)
	{
		if (maxLength == 0) {
			maxLength = 1073741823;
		}
		string chunk = ReadNextChunk(maxLength, out nextEnding);
		if(chunk == null)
		{
			nextEnding = null;
			return null;
		}
		// The sum is taken as a long so that three large lengths cannot overflow int before the
		// comparison with maxLength.
		long totalLength = (long)line.Length + lineEnding.Length + chunk.Length;
		if (totalLength > maxLength) {
			throw new CsvException(maxLength);
		}
		StringBuilder builder = new StringBuilder(line, (int)totalLength);
		builder.Append(lineEnding);
		builder.Append(chunk);
		return builder.ToString();
	}
	private void AddField() {
		// Fields longer than 32767 characters are cut to that length, and only the first
		// truncation in a record sets the error text.
		if (currentField.Length > 32767) {
			currentField.Length = 32767;
			if (error == string.Empty) {
				error = ResourceStrings.GetString(-1915543092);
			}
		}
		this.fields.Add(currentField.ToString() );
		currentField.Clear();
	}
}
