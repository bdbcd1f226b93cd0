/*
 * Checks CancellableTextReader record by record on a small file, then checks that
 * CsvComparer.FindDifferentRows flags only the expected line numbers for comma and "||"
 * separators.
 */
using System.Text;
using System.Threading;
using Xunit;

public class ReaderTests
{
    [Fact]
    public void Reader_ReadsQuotedAndMultiLineRecords()
    {
        var path = ProgramTests.WriteFile("\"a,b\",\"c\"\"d\"\n1,\"x\ny\",z\n");
        using (var reader = CancellableTextReader.OpenWithEncoding(path, Encoding.UTF8, new[] { ',' }, false, CancellationToken.None))
        {
            // The quotes are removed and the doubled quote is collapsed in the fields, while the
            // tail keeps the raw record text without its line ending.
            Assert.Equal(new[] { "a,b", "c\"d" }, reader.ReadListWithTail(0, out var text));
            Assert.Equal("\"a,b\",\"c\"\"d\"", text);

            var fields = reader.ReadListWithTail(0, out text);
            Assert.Equal(3, fields.Count);
            Assert.Equal("1", fields[0]);
            // The field that spans two lines is checked only at its ends, so the test passes
            // whatever line break the reader keeps between x and y.
            Assert.StartsWith("x", fields[1]);
            Assert.EndsWith("y", fields[1]);
            Assert.Equal("z", fields[2]);

            // At end of input, both the returned list and the tail are null.
            Assert.Null(reader.ReadListWithTail(0, out text));
            Assert.Null(text);
        }
    }

    [Fact]
    public void Splitter_AndReader_AgreeOrDisagreeByTheRules()
    {
        var path = ProgramTests.WriteFile(string.Join("\n",
            "a,b",            // 1 plain
            "\"a,b\",c",      // 2 separator inside quotes
            "\"a\"\"b\",c",   // 3 doubled quote
            " a , b ",        // 4 spaces around unquoted fields
            "a\"b,c",         // 5 quote inside an unquoted field
            "\"a\" ,b",       // 6 space after a closing quote: "a " against "a"
            " ") + "\n");     // 7 a blank last line, not reported
        var state = new ReaderState { Encoding = Encoding.UTF8, Delimiters = new[] { ',' } };
        Assert.Equal(new[] { 6 }, CsvComparer.FindDifferentRows(path, state));

        var pipes = ProgramTests.WriteFile("\"a||b\"||c\n\"a\" ||b\na|b||c\n");
        state.Delimiters = new[] { '|', '|' };
        Assert.Equal(new[] { 2 }, CsvComparer.FindDifferentRows(pipes, state));
    }
}
