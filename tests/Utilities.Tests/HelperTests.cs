/*
 * Tests the static helpers that need no browser: CSV appending, the two log writers, random
 * delays, mail sending and the XML-backed Configuration base. They use fixed file names in the
 * working directory and delete or overwrite those files first, so each run starts from a known
 * state. The log test uses reflection to reset a private static flag, so the first-write move runs
 * for each Theory case. The configuration test waits for a delayed save before it reads the values
 * back through a new instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace Utilities.Tests
{
    public class HelperTests
    {
        [Fact]
        public void CsvAppendQuotesEveryFieldAndWritesBomOnce()
        {
            // The file is deleted so that the next append is the first and writes the byte-order
            // mark.
            File.Delete("test.csv");
            // Every field is quoted and inner quotes are doubled, so a"b becomes "a""b". Null is
            // written as "", and the comma in c,d stays inside the quotes.
            CsvWriter.Append("test.csv", "a\"b", null, "c,d");
            CsvWriter.Append("test.csv", "é");
            var bytes = File.ReadAllBytes("test.csv");
            // The mark appears only at the start, because the second append adds none. The text is
            // decoded from byte 3 onward.
            Assert.Equal(Encoding.UTF8.GetPreamble(), bytes.Take(3).ToArray());
            Assert.Equal("\"a\"\"b\",\"\",\"c,d\"" + Environment.NewLine + "\"é\"" + Environment.NewLine,
                Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }

        [Theory]
        [InlineData(typeof(Log), "debug.log")]
        [InlineData(typeof(ErrorLog), "error.log")]
        public void LogMovesOldLogOnFirstWriteThenAppends(Type log, string fileName)
        {
            // Resets the private static _IsFirstWrite so this Write counts as the first, even if
            // earlier code has already logged.
            log.GetField("_IsFirstWrite", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            // This old content must be moved into a file under oldlog named after the log's base
            // name, and must not stay in the new log.
            File.WriteAllText(fileName, "old\n");
            var write = log.GetMethod("Write");
            write.Invoke(null, new object[] { "first" });
            write.Invoke(null, new object[] { "second" });
            var lines = File.ReadAllLines(fileName);
            Assert.Equal(2, lines.Length);
            // Only the ending of each line, a space followed by the message, is checked, so any
            // prefix is allowed.
            Assert.EndsWith(" first", lines[0]);
            Assert.EndsWith(" second", lines[1]);
            Assert.Contains(Directory.GetFiles("oldlog", Path.GetFileNameWithoutExtension(fileName) + "*.log"), f => File.ReadAllText(f) == "old\n");
        }

        [Fact]
        public void RandomTimeSpanLiesWithinHalfAndOneAndAHalfAverage()
        {
            // A thousand samples for a 10 s average must each fall between 5000 and 14999 ms,
            // which is half to just under one and a half times the average.
            for (int i = 0; i < 1000; i++)
            {
                var ms = RandomTimeSpanGenerator.Generate(TimeSpan.FromSeconds(10)).TotalMilliseconds;
                Assert.InRange(ms, 5000, 14999);
            }
        }

        [Fact]
        public void GmailSendFailureReachesCaller()
        {
            // A malformed sender address must throw FormatException out to the caller.
            Assert.Throws<FormatException>(() => Gmail.Send("not an address", "pw", "to@example.com", "s", "b"));
        }

        /// <summary>
        /// A small Configuration subclass. FileName selects the file, and each property pairs a
        /// typed read with its default against the matching write under one key.
        /// </summary>
        class XmlSettings : Configuration
        {
            protected override string FileName => "test-settings.xml";
            protected override string AppName => "App";
            public string Name { get => ReadString("Name", "none"); set => WriteString("Name", value); }
            public int Count { get => ReadInt("Count", 7); set => WriteInt("Count", value); }
            public bool Flag { get => ReadBool("Flag", false); set => WriteBool("Flag", value); }
            public TimeSpan Wait { get => ReadTimeSpan("Wait", TimeSpan.FromSeconds(3)); set => WriteTimeSpan("Wait", value); }
            public DateTime When { get => ReadDateTime("When", DateTime.MinValue); set => WriteDateTime("When", value); }
            /// <summary>
            /// The array is stored under repeated "Line" keys, and reading gives an empty array
            /// when there are none.
            /// </summary>
            public string[] Lines { get => ReadSingleLineStrings("Line"); set => WriteSingleLineStrings("Line", value); }
            public string Url { get => ReadUrl("Url", "https://example.com/"); set => WriteUrl("Url", value); }
        }

        [Fact]
        public void XmlConfigurationWritesAfterDelayAndReadsBack()
        {
            File.Delete("test-settings.xml");
            var first = new XmlSettings();
            // With no file present, every getter returns its default.
            Assert.Equal(("none", 7, false, "https://example.com/"), (first.Name, first.Count, first.Flag, first.Url));
            Assert.Empty(first.Lines);
            // WriteUrl rejects a relative URL with an Exception.
            Assert.Throws<Exception>(() => first.Url = "relative/path");

            var when = new DateTime(2020, 1, 2, 3, 4, 5);
            first.Name = "x"; first.Count = 42; first.Flag = true; first.Wait = TimeSpan.FromMilliseconds(1500);
            first.When = when; first.Lines = new[] { "a", "b" }; first.Url = "https://example.org/p";
            // Setters do not write the file at once, so it is still missing immediately after
            // them.
            Assert.False(File.Exists("test-settings.xml"));
            // Polls for up to about ten seconds, then waits 500 ms more so the write can finish
            // before the file is read.
            for (int i = 0; i < 100 && !File.Exists("test-settings.xml"); i++)
                Thread.Sleep(100);
            Thread.Sleep(500);

            var second = new XmlSettings();
            Assert.Equal(("x", 42, true, TimeSpan.FromMilliseconds(1500), when), (second.Name, second.Count, second.Flag, second.Wait, second.When));
            Assert.Equal(new[] { "a", "b" }, second.Lines);
            Assert.Equal("https://example.org/p", second.Url);
            // A file holding a relative Url also makes the getter throw when it reads the value.
            File.WriteAllText("test-settings.xml", "<App><Url>relative</Url></App>");
            Assert.Throws<Exception>(() => new XmlSettings().Url);
        }
    }
}
