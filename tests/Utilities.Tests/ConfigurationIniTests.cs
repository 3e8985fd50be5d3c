/*
 * Exercises Configuration's ini reading and writing on a fresh temporary copy of a fixed text.
 * Settings re-exposes the protected readers and writers and lets each test pick the file and the
 * section. Reads must come only from the [app] section despite neighbouring sections holding the
 * same key. Writes must change or add lines while leaving every other character of the file as it
 * was.
 */
using System;
using System.IO;
using Xunit;

namespace Utilities.Tests
{
    public class ConfigurationIniTests
    {
        class Settings : Configuration
        {
            readonly string _File, _App;
            public Settings(string file, string app = "App") { _File = file; _App = app; }
            protected override string FileName => _File;
            protected override string AppName => _App;
            /// <summary>
            /// Each new member forwards to the protected base method of the same name so the tests
            /// can call it.
            /// </summary>
            public new string ReadString(string k, string d) => base.ReadString(k, d);
            public new int ReadInt(string k, int d) => base.ReadInt(k, d);
            public new bool ReadBool(string k, bool d) => base.ReadBool(k, d);
            public new string ReadUrl(string k, string d) => base.ReadUrl(k, d);
            public new DateTime ReadDateTime(string k, DateTime d) => base.ReadDateTime(k, d);
            public new TimeSpan ReadTimeSpan(string k, TimeSpan d) => base.ReadTimeSpan(k, d);
            public new string[] ReadSingleLineStrings(string k) => base.ReadSingleLineStrings(k);
            public new bool WriteString(string k, string v) => base.WriteString(k, v);
            public new bool WriteInt(string k, int v) => base.WriteInt(k, v);
            public new bool WriteSingleLineStrings(string k, string[] v) => base.WriteSingleLineStrings(k, v);
        }

        static readonly DateTime _When = new DateTime(2020, 5, 6, 7, 8, 9);

        /// <summary>
        /// The names differ from the lookups in case and spacing: [app] against "App", " name = x "
        /// against "Name", Count against "COUNT". [Other] and [Last] also hold a Name that must not
        /// be read. When is stored as ticks, and Wait as 1500, which reads back as 1.5 seconds.
        /// </summary>
        static readonly string _Text = "; settings\n[Other]\nName=other\n\n[app]\n name = x \nCount=42\nFlag=1\n" +
            "Home=https://example.com/a\nWhen=" + _When.Ticks + "\nWait=1500\nUrl1=a\nUrl2=b\n\n[Last]\nName=z\n";

        static string NewFile()
        {
            // A new GUID-named file per test keeps one test's writes out of another's reads.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            File.WriteAllText(file, _Text);
            return file;
        }

        [Fact]
        public void ReadsTypedValuesOfItsSectionAndDefaults()
        {
            string file = NewFile();
            var s = new Settings(file);

            Assert.Equal("x", s.ReadString("Name", "d"));
            Assert.Equal(42, s.ReadInt("COUNT", 0));
            Assert.True(s.ReadBool("Flag", false));
            Assert.Equal("https://example.com/a", s.ReadUrl("Home", "https://d/"));
            Assert.Equal(_When, s.ReadDateTime("When", DateTime.MinValue));
            Assert.Equal(TimeSpan.FromSeconds(1.5), s.ReadTimeSpan("Wait", TimeSpan.Zero));
            // Url1 and Url2 are read together as the list under the prefix Url, giving { "a", "b"
            // }.
            Assert.Equal(new[] { "a", "b" }, s.ReadSingleLineStrings("Url"));
            Assert.Equal("d", s.ReadString("Missing", "d"));
            Assert.Equal(7, s.ReadInt("Missing", 7));
            // A section that is absent gives the default, just as a missing key does.
            Assert.Equal("d", new Settings(file, "Nowhere").ReadString("Name", "d"));
        }

        [Fact]
        public void WritesReplaceOrAddLinesAndKeepTheRest()
        {
            string file = NewFile();
            var s = new Settings(file);
            // The non-ASCII value must survive the write and the later read unchanged.
            Assert.True(s.WriteString("Name", "Zoë 日本"));
            // Writing a single value where two were stored keeps two lines: Url1 becomes c and
            // Url2 is left empty, as the expected text below shows.
            Assert.True(s.WriteSingleLineStrings("Url", new[] { "c" }));
            Assert.True(s.WriteInt("New", 5));
            // Writing to a section that does not exist adds it.
            Assert.True(new Settings(file, "Added").WriteString("K", "v"));

            var n = new Settings(file);
            Assert.Equal("Zoë 日本", n.ReadString("Name", ""));
            Assert.Equal(new[] { "c" }, n.ReadSingleLineStrings("Url"));
            Assert.Equal(5, n.ReadInt("New", 0));
            // Section and key lookups ignore case, so "added"/"k" find what was written as
            // "Added"/"K".
            Assert.Equal("v", new Settings(file, "added").ReadString("k", ""));
            // The expected file is the original with three changes. " name = x " is rewritten as a
            // bare "Name=Zoë 日本". The Url lines become c and empty, and "New=5" is added as the
            // last line of [app], before its blank line. "[Added]\nK=v" is appended after [Last]
            // at the end of the file.
            Assert.Equal(_Text.Replace(" name = x ", "Name=Zoë 日本").Replace("Url1=a\nUrl2=b\n", "Url1=c\nUrl2=\nNew=5\n") + "[Added]\nK=v\n",
                File.ReadAllText(file));
            File.Delete(file);
        }
    }
}
