/*
 * Runs the program end to end and checks its exit codes and console text. Run invokes the
 * non-public static Main by reflection while Console output and error go to StringWriters.
 * WriteFile puts input in a fresh temporary folder, and ProblemLines cuts the reported line
 * numbers out of stderr. Most tests write a file, pass its path plus setting arguments to Main,
 * then assert on the result. Because Console is shared by the whole process, the assembly
 * attribute turns off parallel test runs. The last test calls FileHelpers directly to check
 * detection by byte order mark.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using CompareCsvParsing.Utils;
using Xunit;

// Main writes to the process's Console, so the tests that run it must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    static readonly string NL = Environment.NewLine;
    const int PROBLEMS = (int)ExitCode.SUCCESS_PROBLEMS_FOUND;
    const int CRITICAL = (int)ExitCode.CRITICAL_ERROR;

    internal static int Run(out string stdout, out string stderr, params string[] args)
    {
        var main = typeof(CsvComparer).Assembly.GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // The current writers are saved first so the finally block can restore them even when Main
        // throws; otherwise later tests would write into a discarded StringWriter.
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var (outWriter, errWriter) = (new StringWriter(), new StringWriter());
        Console.SetOut(outWriter);
        Console.SetError(errWriter);
        try
        {
            // The boxed return value must be an int for this cast, and an exception thrown inside
            // Main arrives wrapped in a TargetInvocationException.
            return (int)main.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
            (stdout, stderr) = (outWriter.ToString(), errWriter.ToString());
        }
    }

    internal static string WriteFile(string text, string name = "test.csv", string dir = null)
    {
        // With no dir, each call gets its own new temporary subfolder, so tests never share files;
        // passing dir puts a second file beside the first, as the wildcard test does.
        var path = Path.Combine(dir ?? Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    static string ProblemLines(string stderr)
    {
        var header = "Problems for the following line(s) were noted: " + NL;
        // The result is the text from the end of the header to the next newline, for example "2,3"
        // in the skip-and-count test.
        var start = stderr.IndexOf(header) + header.Length;
        return stderr.Substring(start, stderr.IndexOf(NL, start) - start);
    }

    [Fact]
    public void NoArguments_PrintsReadMe()
    {
        Assert.Equal((int)ExitCode.READ_ME_PRINTED, Run(out var stdout, out _));
        Assert.StartsWith("# CompareCsvParsing" + NL, stdout);
    }

    [Fact]
    public void OneFile_ReportsDifferingLinesOrClean()
    {
        var bad = WriteFile("x,y\n\"a\" ,b\nc,d\n");
        Assert.Equal(PROBLEMS, Run(out _, out var stderr, bad));
        Assert.Equal("2", ProblemLines(stderr));

        Assert.Equal((int)ExitCode.SUCCESS_NO_PROBLEMS_FOUND, Run(out _, out stderr, WriteFile("x,y\n\"a\",b\n")));
        Assert.Equal("", stderr);

        // A path to a file that does not exist makes Main return CRITICAL_ERROR.
        Assert.Equal(CRITICAL, Run(out _, out _, bad + ".missing"));
    }

    [Fact]
    public void Wildcard_ChecksEveryMatchingFileInTheFolder()
    {
        var dir = Path.GetDirectoryName(WriteFile("x,y\n\"a\" ,b\n", "bad.csv"));
        WriteFile("x,y\n", "clean.csv", dir);
        Assert.Equal(PROBLEMS, Run(out var stdout, out var stderr, Path.Combine(dir, "*.csv")));
        Assert.Equal("2", ProblemLines(stderr));
        Assert.Contains("[-1915542218]", stdout);

        // A pattern that matches no file is not a failure: the exit code is 0 and stdout holds one
        // message line.
        Assert.Equal(0, Run(out stdout, out _, Path.Combine(dir, "*.txt")));
        Assert.Equal("[-1915542168]" + NL, stdout);

        // The folder part here ends in '*' and is not a real folder, which makes Main fail with
        // CRITICAL_ERROR.
        Assert.Equal(CRITICAL, Run(out _, out stderr, Path.Combine(dir + "*", "bad.csv")));
        Assert.Contains("[-1915541964]", stderr);
    }

    [Fact]
    public void AnsiCodePage_ReadsTheFileInThatCodePage()
    {
        var path = WriteFile("");
        File.WriteAllBytes(path, new byte[] { (byte)'x', (byte)',', (byte)'y', (byte)'\n', (byte)'"', 0xE9, (byte)'"', (byte)' ', (byte)',', (byte)'b', (byte)'\n' });
        Assert.Equal(PROBLEMS, Run(out _, out var stderr, path, "textEncoding=ANSI", "ansiCodePage=1252"));
        Assert.Equal("2", ProblemLines(stderr));
    }

    [Fact]
    public void Delimiters_SplitOnTheChosenSeparator()
    {
        Assert.Equal(PROBLEMS, Run(out _, out var stderr, WriteFile("x\ty\n\"a\" \tb\n"), "delimiter=tab"));
        Assert.Equal("2", ProblemLines(stderr));

        var pipes = WriteFile("x||y\n\"a\" ||b\n");
        Assert.Equal(PROBLEMS, Run(out _, out stderr, pipes, "delimiterChars=||"));
        Assert.Equal("2", ProblemLines(stderr));
        Assert.Equal(0, Run(out _, out _, pipes));
    }

    [Fact]
    public void SkipAndCount_LeaveOutSkippedLinesAndStopAfterCounted()
    {
        var path = WriteFile("\"a\" ,b\n\"a\" ,b\n\"a\" ,b\n\"a\" ,b\n");
        Assert.Equal(PROBLEMS, Run(out _, out var stderr, path, "firstLinesSkipCount=1", "linesOfInterestCount=2"));
        Assert.Equal("2,3", ProblemLines(stderr));
    }

    [Fact]
    public void SettingErrors_PrintTheirMessageAndFail()
    {
        var path = WriteFile("x,y\n");
        // Each row pairs invalid settings with a fragment of the expected error text, and each row
        // must make Main return CRITICAL_ERROR.
        foreach (var (settings, message) in new[]
        {
            (new[] { "foo=1" }, "Unknown setting name: 'foo'"),
            (new[] { "delimiter=tab", "delimiter=comma" }, "Duplicate setting: 'delimiter'"),
            (new[] { "firstLinesSkipCount=-1" }, "'firstLinesSkipCount' must be a non-negative integer"),
            (new[] { "linesOfInterestCount=x" }, "'linesOfInterestCount' must be a non-negative integer"),
            (new[] { "ansiCodePage=1252" }, "Cannot have a setting 'ansiCodePage' unless"),
            (new[] { "delimiter=tab", "delimiterChars=ab" }, "Cannot have a setting 'delimiterChars' and 'delimiter'"),
        })
        {
            // The file path goes first and the settings follow, the order in which Main takes its
            // arguments.
            var args = new string[settings.Length + 1];
            args[0] = path;
            settings.CopyTo(args, 1);
            Assert.Equal(CRITICAL, Run(out _, out var stderr, args));
            Assert.Contains(message, stderr);
        }
    }

    [Fact]
    public void ThousandReportedLines_StopTheCheckWithANotice()
    {
        var path = WriteFile(new StringBuilder().Insert(0, "\"a\" ,b\n", 1001).ToString());
        Assert.Equal(PROBLEMS, Run(out _, out var stderr, path));
        Assert.Contains("Lines affected count: 1000" + NL, stderr);
        Assert.Contains("(Maximum limit was reached", stderr);
    }

    [Fact]
    public void TryGetEncoding_ReadsTheByteOrderMark()
    {
        var path = WriteFile("");
        // UTF8Encoding(true) writes a BOM, Encoding.Unicode writes UTF-16 little-endian with a
        // BOM, and UTF32Encoding(false, true) writes UTF-32 little-endian with a BOM.
        File.WriteAllText(path, "a,b\n", new UTF8Encoding(true));
        Assert.True(FileHelpers.TryGetEncoding(path, out var encoding));
        Assert.Equal(TextEncoding.UTF8, encoding);

        File.WriteAllText(path, "a,b\n", Encoding.Unicode);
        Assert.True(FileHelpers.TryGetEncoding(path, out encoding));
        Assert.Equal(TextEncoding.Unicode, encoding);

        File.WriteAllText(path, "a,b\n", new UTF32Encoding(false, true));
        Assert.True(FileHelpers.TryGetEncoding(path, out encoding));
        Assert.Equal(TextEncoding.UTF32, encoding);

        File.WriteAllText(path, "a,b\n", new UTF32Encoding(true, true));
        // Big-endian UTF-32 is checked through GetFileEncoding; BOM detection is turned off, so
        // the text reads back only if the returned encoding is right.
        Assert.Equal("a,b\n", new StreamReader(path, FileHelpers.GetFileEncoding(path), false).ReadToEnd());

        // For a missing file, TryGetEncoding returns false and still sets the out value, to ASCII.
        Assert.False(FileHelpers.TryGetEncoding(path + ".missing", out encoding));
        Assert.Equal(TextEncoding.ASCII, encoding);
    }
}
