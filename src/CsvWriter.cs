/*
 * Appends one quoted CSV row to a UTF-8 file, writing the byte-order mark once when the file is
 * created.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace Utilities
{
    public static class CsvWriter
    {
        public static void Append(string fileName, params string[] fields)
        {
            if (!File.Exists(fileName))
            {
                File.WriteAllBytes(fileName, Encoding.UTF8.GetPreamble());
            }
            using (StreamWriter writer = new StreamWriter(fileName, true, Encoding.UTF8))
            {
                // Inner quotes are doubled, so a"b becomes "a""b", and a null field becomes an
                // empty quoted field.
                writer.WriteLine(string.Join(",", fields.Select(f => "\"" + (f == null ? f : f.Replace("\"", "\"\"")) + "\"").ToArray()));
            }
        }
    }
}
