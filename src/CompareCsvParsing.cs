/*
 * Checks CSV files by reading each one twice side by side: once as records through
 * CancellableTextReader and once as plain text lines split with CsvFieldSplitter. It reports the
 * 1-based line numbers where the two readings disagree. Main hands the command line to
 * OptionsParser, which builds a ReaderState holding the encoding, the delimiters and the skip and
 * limit counts. ResolveFilepaths expands the path argument into one file or a list of wildcard
 * matches, and CsvComparer.FindDifferentRows scans each file in turn. Files without differences
 * are reported on standard output and the others on standard error, and the process returns an
 * ExitCode value.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using CompareCsvParsing.Utils;

#region Pair
/// <summary>
/// Immutable two-value holder with value equality; here it carries a setting's name and its value,
/// and the value is null when the argument had no usable '='.
/// </summary>
sealed class Pair<T0, T1>
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    readonly T0 first;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    readonly T1 second;

    [System.Diagnostics.DebuggerHidden]
    public Pair(T0 first, T1 second)
    {
        this.first = first;
        this.second = second;
    }

    public T0 GetFirst() { return this.first; }
    public T1 GetSecond() { return this.second; }

    [System.Diagnostics.DebuggerHidden]
    public override bool Equals(object obj)
    {
        var other = obj as Pair<T0, T1>;
        // Equal only to another Pair with the same type arguments whose two parts match under each
        // type's default comparer; null or an object of another type gives false.
        return other != null && System.Collections.Generic.EqualityComparer<T0>.Default.Equals(this.first, other.first) && System.Collections.Generic.EqualityComparer<T1>.Default.Equals(this.second, other.second);
    }

    [System.Diagnostics.DebuggerHidden]
    public override int GetHashCode()
    {
        // Combines both parts' hashes with fixed multipliers, so pairs that compare Equal also get
        // the same hash.
        return (-1461696282 + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(this.first)) * -1521134295 + System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(this.second);
    }

    [System.Diagnostics.DebuggerHidden]
    public override string ToString()
    {
        // Labels the two values as TextEncoding and Delimiter, whatever they actually hold.
        return string.Format(null, "{{ TextEncoding = {0}, Delimiter = {1} }}", this.first, this.second);
    }
}
#endregion

#region CsvException
/// <summary>
/// Exception whose message names the text line where quoting went wrong, optionally followed by a
/// colon and the mismatching text.
/// </summary>
public sealed class CsvException : Exception
{
    public CsvException(int lineNumber) : base(FormatMessage(lineNumber)) { }

    public CsvException(int lineNumber, string mismatchText) : base(FormatMessage(lineNumber) + ": " + mismatchText) { }

    public static string FormatMessage(int lineNumber)
    {
        // The line number goes into the fixed text, and a resource string is appended after it.
        return "Mismatched and/or improper double quotes in text lines from line #" + lineNumber + ResourceStrings.GetString(-1915541711);
    }
}
#endregion

public static class CsvComparer
{
    #region CreateParser
    /// <summary>
    /// Uses the same delimiters as the record reader, so both readings of a line split on the same
    /// characters; the second argument is fixed at '.'.
    /// </summary>
    public static CsvFieldSplitter CreateParser(ReaderState parsingParameters)
    {
        return new CsvFieldSplitter(parsingParameters.Delimiters, '.');
    }
    #endregion

    #region OpenReader
    public static CancellableTextReader OpenReader(string filepath, ReaderState parsingParameters)
    {
        // Opens a separate reader on the file with the chosen encoding and delimiters; with
        // CancellationToken.None the read cannot be cancelled from outside.
        return CancellableTextReader.OpenWithEncoding(filepath, parsingParameters.Encoding, parsingParameters.Delimiters, false, CancellationToken.None);
    }
    #endregion

    #region FindDifferentRows
    /// <summary>
    /// Two readers walk the same file in step. Each pass takes one record from the record reader
    /// and one physical line from sr, and a multi-line record makes sr read extra lines so that
    /// both readers stay aligned. A line is reported when the field lists differ, or at the first
    /// line of a record that spans several lines.
    /// </summary>
    public static List<int> /* 1-based */ FindDifferentRows(string filepath, ReaderState parsingParameters)
    {
        var linesOfInterest = new List<int>(); /* 1-based */
        int lineNumber = 0; /* 1-based */
        int linesOfInterestCount = 0;

        var parser = CsvComparer.CreateParser(parsingParameters);
        // sr reads raw physical lines with the same encoding and no byte-order-mark detection,
        // alongside the record reader opened on the same path; both are disposed when the scan
        // ends.
        using (var sr = new StreamReader(stream: FileHelpers.OpenReadStream(filepath), encoding: parsingParameters.Encoding, detectEncodingFromByteOrderMarks: false))
        using (var reader = CsvComparer.OpenReader(filepath, parsingParameters))
        {
            // Stops at 1000 reported lines; Main prints a "maximum limit" notice when exactly 1000
            // are found. A LinesOfInterestCount of 0 means no limit on lines of interest.
            while ((linesOfInterest.Count < 1000) &&
                ((parsingParameters.LinesOfInterestCount == 0) || (linesOfInterestCount < parsingParameters.LinesOfInterestCount)))
            {
                lineNumber++;
                // Lines up to SkipLinesCount are read but never counted; with SkipLinesCount 2,
                // line 3 is the first counted line.
                if (lineNumber > parsingParameters.SkipLinesCount)
                {
                    linesOfInterestCount++;
                }

                string recordText;
                var parsedLine = reader.ReadListWithTail(0, out recordText);
                var textLine = sr.ReadLine();

                // Both readers ending together is the normal end of the file. If only one ends,
                // the two readings split the file into different numbers of lines, and the
                // exception fails the whole file in Main.
                if ((textLine == null) || (recordText == null))
                {
                    if ((textLine == null) && (recordText == null))
                    {
                        break;
                    }
                    else
                    {
                        throw new Exception("Inequal number of text lines in the files (one ended, another did not)");
                    }
                }

                // recordText holds the raw text the reader consumed for the record; more than one
                // line in it means the record spanned several physical lines.
                var linesCount = GetLinesCount(recordText);
                // When there is extra lines(s) in the CSV line...
                if (linesCount > 1)
                {
                    // First, check for the lines to be skipped
                    if ((parsingParameters.SkipLinesCount == 0) || (lineNumber > parsingParameters.SkipLinesCount))
                    {
                        // A multi-line record is reported at its first line, without any field
                        // comparison.
                        linesOfInterest.Add(lineNumber);
                    }

                    // Consumes the record's remaining physical lines from sr, so the next pass
                    // starts on the same line in both readers. For recordText with one line break,
                    // linesCount is 2, which means one extra ReadLine and one step of lineNumber.
                    // The limit check can stop this early, and the outer loop then ends as well.
                    while ((linesCount-- > 1) && ((parsingParameters.LinesOfInterestCount == 0) || (linesOfInterestCount < parsingParameters.LinesOfInterestCount)))
                    {
                        // Checking in parallel text files...
                        textLine = sr.ReadLine();
                        // Running out of text lines inside a record means the two readings
                        // disagree about where the file ends.
                        if (textLine == null)
                        {
                            throw new Exception("Inequal number of text lines in the files (one ended, another did not)");
                        }

                        lineNumber++;
                        if (lineNumber > parsingParameters.SkipLinesCount)
                        {
                            linesOfInterestCount++;
                        }
                        // A record that starts inside the skipped header block but runs past it is
                        // reported at the first line after the block, SkipLinesCount + 1.
                        if ((parsingParameters.SkipLinesCount > 0) && (lineNumber == parsingParameters.SkipLinesCount + 1))
                        {
                            linesOfInterest.Add(lineNumber);
                        }
                    }
                }
                // No extra lines in CSV line...
                else if ((parsingParameters.SkipLinesCount <= 0) || (lineNumber > parsingParameters.SkipLinesCount))
                {
                    // A single-line record in the counted range: the raw text line is split and
                    // compared with the reader's parse of the same record.
                    parser.Split(textLine);

                    var columns = parser.GetFields();
                    if (columns.Count != parsedLine.Count)
                    {
                        // When the splitter yields one empty string and the reader yields no
                        // fields, the scan stops instead of reporting the line, so no later line
                        // of the file is checked.
                        if ((columns.Count == 1) && (parsedLine.Count == 0) && (columns[0] == string.Empty))
                        {
                            break;
                        }

                        // Different number of columns!!
                        linesOfInterest.Add(lineNumber);
                    }
                    else
                    {
                        for (int i = 0; i < columns.Count; i++)
                        {
                            // Ordinal string comparison; the first differing field reports the
                            // line once and stops the comparison.
                            if (columns[i] != parsedLine[i])
                            {
                                linesOfInterest.Add(lineNumber);
                                break;
                            }
                        }
                    }
                }
            }
        } // using (var sr = new StreamReader(...

        // Holds at most 1000 entries, because each pass adds no more than one, and they are in
        // increasing line order.
        return linesOfInterest;
        }
    #endregion

    #region GetLinesCount
    /// <summary>
    /// Returns one plus the number of line breaks, counting "\r\n" as a single break: "a\r\nb"
    /// gives 2, "a\n\rb" gives 3 and "a" gives 1. The text must not be null, and FindDifferentRows
    /// checks for null before it calls this.
    /// </summary>
    static int GetLinesCount(string text)
    {
        int linesCount = 1;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '\r' || ch == '\n')
            {
                linesCount++;

                if (ch == '\r' && (i + 1) < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
            }
        }

        return linesCount;
    }
    #endregion
}

/// <summary>
/// Turns command-line arguments into the path pattern and a ReaderState: the first argument is the
/// path, and each later one is a name=value setting.
/// </summary>
public static class OptionsParser
{
    /// <summary>
    /// A new dictionary is built on each call; its keys are the only words accepted for the
    /// delimiter setting.
    /// </summary>
    static Dictionary<string, char> GetSupportedDelimiters() { return new Dictionary<string, char>()
    {
        {"comma", ','},
        {"tab", '\t'},
        {"semicolon", ';'},
        {"space", ' '},
        {"tilde", '~'},
    };}
    /// <summary>
    /// Setting names are matched case-sensitively against this set.
    /// </summary>
    static HashSet<string> GetSettingNames() { return new HashSet<string>() { "textEncoding", "ansiCodePage", "delimiter", "delimiterChars", "firstLinesSkipCount", "linesOfInterestCount" }; }


    public static void Parse(string[] args, out string filepathsPattern, out ReaderState parsingParameters)
    {
        BuildSettingsDictionaries(args, out filepathsPattern, out Dictionary<string, string> settingsDictionary);

        parsingParameters = BuildParametersObject(settingsDictionary);
    }

    #region BuildSettingsDictionaries
    static void BuildSettingsDictionaries(string[] args, out string filepathsPattern, out Dictionary<string, string> settingsDictionary)
    {
        filepathsPattern = null;
        settingsDictionary = new Dictionary<string, string>();

        // With no arguments the pattern stays null; Main prints the read-me in that case and never
        // reaches this call.
        if (args.Length < 1)
            return;

        filepathsPattern = args[0];
        if (args.Length > 1)
        {
            var supportedSettingsNames = GetSettingNames();

            for (int i = 1; i < args.Length; i++)
            {
                var arg = args[i];

                // Splits at the first '=': "delimiter=tab" gives the name "delimiter" and the
                // value "tab", and "a=b=c" gives "a" and "b=c". When there is no '=', or '=' comes
                // first, the whole argument becomes the name and the value is null.
                var equalsIndex = arg.IndexOf('=');

                var nameAndValue =
                    equalsIndex > 0 ?
                    new Pair<string, string>(arg.Substring(0, equalsIndex), arg.Substring(equalsIndex + 1)) :
                    new Pair<string, string>(arg, null);

                if (!supportedSettingsNames.Contains(nameAndValue.GetFirst()))
                {
                    throw new Exception(string.Format("Unknown setting name: '{0}'", nameAndValue.GetFirst()));
                }

                if (settingsDictionary.ContainsKey(nameAndValue.GetFirst()))
                {
                    throw new Exception(string.Format("Duplicate setting: '{0}'", nameAndValue.GetFirst()));
                }

                settingsDictionary.Add(nameAndValue.GetFirst(), nameAndValue.GetSecond());
            }
        }
    }
    #endregion

    #region BuildParametersObject
    /// <summary>
    /// Validates the collected settings one at a time, gives each absent setting a default, and
    /// throws on the first invalid or conflicting setting.
    /// </summary>
    static ReaderState BuildParametersObject(Dictionary<string, string> settingsDictionary)
    {
        TextEncoding textEncoding;

        if (!settingsDictionary.ContainsKey("textEncoding"))
        {
            textEncoding = TextEncoding.UTF8;
        }
        else
        {
            var enumText = settingsDictionary["textEncoding"];
            if (!EncodingHelper.IsEncodingName(enumText))
            {
                throw new Exception(string.Format("Unknown encoding type '{0}'. Valid encoding types are '{1}'", "textEncoding", string.Join("', '", EncodingHelper.GetEncodingNames())));
            }
            textEncoding = EncodingHelper.ParseEncoding(enumText);
        }


        Nullable<int> ansiCodePage;
        if (!settingsDictionary.ContainsKey("ansiCodePage"))
        {
            ansiCodePage = null;
        }
        else
        {
            // A code page is allowed only when textEncoding was given explicitly as ANSI; the UTF8
            // default rejects it.
            if (!settingsDictionary.ContainsKey("textEncoding") || textEncoding != TextEncoding.ANSI)
            {
                throw new Exception(string.Format("Cannot have a setting '{0}' unless settings '{1}' is '{2}'", "ansiCodePage", "textEncoding", TextEncoding.ANSI));
            }

            int parsedAnsiCodePage;
            if (!int.TryParse(settingsDictionary["ansiCodePage"], out parsedAnsiCodePage))
            {
                throw new Exception(string.Format("'{0}' must be an integer", "ansiCodePage"));
            }
            else if (parsedAnsiCodePage < 0 || parsedAnsiCodePage > 65535)
            {
                throw new Exception(string.Format("Range of '{0}' must be within [0, 65535]", "ansiCodePage"));
            }

            ansiCodePage = parsedAnsiCodePage;
        }


        char delimiterValue;
        if (!settingsDictionary.ContainsKey("delimiter"))
        {
            delimiterValue = OptionsParser.GetSupportedDelimiters()["comma"];
        }
        else
        {
            var supportedDelimiters = OptionsParser.GetSupportedDelimiters();

            if (!supportedDelimiters.ContainsKey(settingsDictionary["delimiter"]))
            {
                throw new Exception(string.Format(ResourceStrings.GetString(-1915542413), "delimiter", string.Join("', '", supportedDelimiters.Keys)));
            }
            delimiterValue = supportedDelimiters[settingsDictionary["delimiter"]];
        }


        char[] delimiterChars;
        if (!settingsDictionary.ContainsKey("delimiterChars"))
        {
            delimiterChars = null;
        }
        else
        {
            // delimiterChars and delimiter exclude each other. Each character of the value becomes
            // its own delimiter, so "delimiterChars=;|" yields ';' and '|'.
            if (settingsDictionary.ContainsKey("delimiter"))
            {
                throw new Exception(string.Format("Cannot have a setting '{0}' and '{1}' at the same time", "delimiterChars", "delimiter"));
            }
            else
            {
                delimiterChars = settingsDictionary["delimiterChars"].ToCharArray();
            }
        }


        int skipLinesCount;
        if (!settingsDictionary.ContainsKey("firstLinesSkipCount"))
        {
            skipLinesCount = 0;
        }
        else if (!(int.TryParse(settingsDictionary["firstLinesSkipCount"], out skipLinesCount) && (skipLinesCount >= 0)))
        {
            throw new Exception(string.Format("Setting value for '{0}' must be a non-negative integer", "firstLinesSkipCount"));
        }
        int linesOfInterestCount;
        if (!settingsDictionary.ContainsKey("linesOfInterestCount"))
        {
            linesOfInterestCount = 0;
        }
        else if (!(int.TryParse(settingsDictionary["linesOfInterestCount"], out linesOfInterestCount) && (linesOfInterestCount >= 0)))
        {
            throw new Exception(string.Format("Setting value for '{0}' must be a non-negative integer", "linesOfInterestCount"));
        }


        // delimiterChars, when given, replaces the single named delimiter, and the Encoding is
        // resolved here from the enum value and the optional code page.
        return new ReaderState()
        {
            Encoding = EncodingHelper.GetEncoding(textEncoding, ansiCodePage),
            Delimiters = delimiterChars ?? new char[] { delimiterValue },
            SkipLinesCount = skipLinesCount,
            LinesOfInterestCount = linesOfInterestCount,
        };
    }
    #endregion
}

sealed class Program
{
    #region Main
    /// <summary>
    /// Returns an ExitCode as an int. With no arguments it prints the read-me; otherwise it parses
    /// the options, resolves the files and scans each file in order. The first file that throws
    /// ends the run with CRITICAL_ERROR, and later files are not scanned.
    /// </summary>
    static int Main(string[] args)
    {
        // Makes the legacy code-page encodings available to Encoding.GetEncoding, which the ANSI
        // option relies on.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Relative path patterns are resolved against the application's base directory, not the
        // process working directory.
        var currentDirectory = AppDomain.CurrentDomain.BaseDirectory;

        if (args.Length == 0)
        {
            return (int)PrintReadMe(currentDirectory);
        }


        string[] filepaths = null;

        try
        {
            ReaderState parsingParameters;

            OptionsParser.Parse(args, out string filepathsPattern, out parsingParameters);


            bool isSingleFile;
            filepaths = ResolveFilepaths(filepathsPattern, currentDirectory, out isSingleFile);
            // A single named file is validated up front. A wildcard that matches nothing is not an
            // error and ends with SUCCESS_NO_PROBLEMS_FOUND.
            if (isSingleFile)
            {
                FileHelpers.ValidatePath(filepaths[0], true);
            }
            else if (filepaths.Length == 0)
            {
                Console.WriteLine(ResourceStrings.GetString(-1915542168));

                return (int)ExitCode.SUCCESS_NO_PROBLEMS_FOUND;
            }



            var anyFileFound = false;
            foreach (var filepath in filepaths)
            {
                try
                {
                    var linesOfInterest = CsvComparer.FindDifferentRows(filepath, parsingParameters);


                    // Clean files are reported on standard output, and files with differences on
                    // standard error.
                    if (linesOfInterest.Count == 0)
                    {
                        Console.WriteLine(string.Format(ResourceStrings.GetString(-1915542266), filepath));
                        Console.WriteLine(ResourceStrings.GetString(-1915542218));
                        Console.WriteLine();
                    }
                    else
                    {
                        anyFileFound = true;
                        Console.Error.WriteLine(string.Format(ResourceStrings.GetString(-1915542266), filepath));
                        Console.Error.WriteLine(ResourceStrings.GetString(-1915542230));
                        Console.Error.WriteLine();

                        Console.Error.WriteLine("Problems for the following line(s) were noted: ");
                        Console.Error.WriteLine(string.Join(",", linesOfInterest));

                        Console.Error.WriteLine();
                        Console.Error.WriteLine("Lines affected count: " + linesOfInterest.Count);
                        Console.Error.WriteLine();
                        if(linesOfInterest.Count == 1000)
                        {
                            Console.Error.WriteLine();
                            Console.Error.WriteLine("(Maximum limit was reached, not all problematic lines may have been found!)");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(string.Format(ResourceStrings.GetString(-1915541950), filepath, ex.Message));

                    return (int)ExitCode.CRITICAL_ERROR;
                }
            }


            // The run counts as having problems when any file had at least one reported line.
            return anyFileFound ? (int)ExitCode.SUCCESS_PROBLEMS_FOUND : (int)ExitCode.SUCCESS_NO_PROBLEMS_FOUND;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);

            return (int)ExitCode.CRITICAL_ERROR;
        }
    }
    #endregion

    #region ResolveFilepaths
    static string[] ResolveFilepaths(string filepathsPattern, string baseDirectory, out bool isSingleFile)
    {
        var invalidPatternSymbols = new char[] { '*', '?' };

        var originalDirectory = Path.GetDirectoryName(filepathsPattern);
        var originalFilename = Path.GetFileName(filepathsPattern);
        if (originalFilename == string.Empty)
        {
            throw new Exception(ResourceStrings.GetString(-1915541910));
        }

        if (originalDirectory.IndexOfAny(invalidPatternSymbols) >= 0)
        {
            throw new Exception(ResourceStrings.GetString(-1915541964));
        }

        if(!Path.IsPathRooted(originalDirectory))
        {
            originalDirectory = Path.GetFullPath(Path.Combine(baseDirectory, originalDirectory));
        }

        if(originalFilename.IndexOfAny(invalidPatternSymbols) >= 0)
        {
            isSingleFile = false;
            return Directory.GetFiles(originalDirectory, originalFilename, SearchOption.TopDirectoryOnly);
        }
        else
        {
            isSingleFile = true;
            return new string[] { Path.Combine(originalDirectory, originalFilename) };
        }
    }
    #endregion

    #region PrintReadMe
    /// <summary>
    /// Writes the read-me text to the console. Any failure to read it prints the exception message
    /// and returns COULD_NOT_PRINT_READ_ME.
    /// </summary>
    static ExitCode PrintReadMe(string currentDirectory)
    {
        try
        {
            Console.Write(File.ReadAllText(FileHelpers.ResolvePath(ResourceStrings.GetString(-1915541813), currentDirectory)));
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return ExitCode.COULD_NOT_PRINT_READ_ME;
        }

        return ExitCode.READ_ME_PRINTED;
    }
    #endregion
}
