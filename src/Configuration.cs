/*
 * Reads and writes typed settings in one file, under a section or root element named by AppName.
 * The storage is chosen on first use: a missing file, or one that parses as XML, is kept in memory
 * as a dictionary of child elements, and anything else goes through the Windows INI profile calls.
 * XML reads load the dictionary once; writes update it, and a background thread writes the whole
 * file after five quiet seconds. Typed helpers wrap ReadString and WriteString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Runtime.InteropServices;

namespace Utilities
{
    public abstract class Configuration
    {
        protected virtual string FileName { get; } = "config.ini";
        protected abstract string AppName { get; }


        bool? _IsXmlFormat;

        /// <summary>
        /// Decided once and cached in _IsXmlFormat, so a file whose format changes while running
        /// keeps the first answer.
        /// </summary>
        protected bool IsXmlFormat
        {
            get
            {
                if (_IsXmlFormat == null)
                {
                    if (!File.Exists(Path.GetFullPath(FileName)))
                    {
                        _IsXmlFormat = true;
                    }
                    else
                    {
                        try
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.Load(Path.GetFullPath(FileName));

                            _IsXmlFormat = true;
                        }
                        catch (Exception)
                        {
                            _IsXmlFormat = false;
                        }
                    }
                }

                return _IsXmlFormat.Value;
            }
        }

        #region Key Value Storage

        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileStringA", SetLastError = true)]
        private static extern int GetPrivateProfileString(string sectionName, string keyName, string defaultVal, StringBuilder returnVal, int returnSize, string fileName);

        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WritePrivateProfileString(string sectionName, string keyName, string val, string fileName);

        #endregion

        #region Key Value Storage of XML Format

        Dictionary<string, string> _KeyValuesInXml;

        /// <summary>
        /// Runs its body at most once, while the dictionary is null. Each child of the AppName root
        /// becomes an entry from element name to inner text. A repeated name makes Add throw, and a
        /// missing file or root leaves the dictionary empty.
        /// </summary>
        void LoadKeyValuesInXml()
        {
            lock (_LockForXml)
            {
                if (_KeyValuesInXml == null)
                {
                    string filePath = Path.GetFullPath(FileName);

                    _KeyValuesInXml = new Dictionary<string, string>();

                    if (File.Exists(filePath))
                    {
                        var doc = new XmlDocument();
                        doc.Load(filePath);

                        var parent = doc.SelectSingleNode(AppName);
                        if (parent != null)
                        {
                            foreach (XmlNode node in parent.ChildNodes)
                            {
                                _KeyValuesInXml.Add(node.Name, node.InnerText);
                            }
                        }
                    }
                }
            }
        }

        object _LockForXml = new object();

        /// <summary>
        /// Builds the file from scratch, one element per key under an AppName root, so every key
        /// must be a valid XML element name.
        /// </summary>
        void SaveKeyValuesToXml()
        {
            lock (_LockForXml)
            {
                var doc = new XmlDocument();
                var root = doc.CreateElement(AppName);

                foreach (var key in _KeyValuesInXml.Keys)
                {
                    var node = doc.CreateElement(key);
                    node.InnerText = _KeyValuesInXml[key];
                    root.AppendChild(node);
                }
                doc.AppendChild(root);
                doc.Save(Path.GetFullPath(FileName));
            }
        }

        Thread _SaveXmlThread;
        AutoResetEvent _SaveXmlEvent = new AutoResetEvent(false);

        /// <summary>
        /// WaitOne returns true whenever ScheduleSaveXml signaled within five seconds, so the save
        /// runs only after five seconds with no writes: writes at 0 s and 3 s give one save near 8
        /// s.
        /// </summary>
        void SaveXmlFunc()
        {
            do
            {

            } while (_SaveXmlEvent.WaitOne(TimeSpan.FromSeconds(5)));

            lock (_SaveXmlThread)
            {
                SaveKeyValuesToXml();
                _SaveXmlThread = null;
            }
        }

        /// <summary>
        /// Signals the waiting thread and starts one when none exists, so a burst of writes ends in
        /// a single file write.
        /// </summary>
        void ScheduleSaveXml()
        {
            lock (_LockForXml)
            {
                _SaveXmlEvent.Set();
                if (_SaveXmlThread == null)
                {
                    _SaveXmlThread = new Thread(SaveXmlFunc);
                    _SaveXmlThread.Start();
                }

            }
        }
        #endregion

        #region 

        /// <summary>
        /// XML mode answers from the cached dictionary. INI mode lets the kernel32 call copy
        /// defaultValue for a missing key into a 5000-character buffer, so longer values come back
        /// cut short.
        /// </summary>
        protected string ReadString(string key, string defaultValue)
        {
            if (IsXmlFormat)
            {
                lock (_LockForXml)
                {
                    LoadKeyValuesInXml();

                    if (_KeyValuesInXml.ContainsKey(key))
                    {
                        return _KeyValuesInXml[key];
                    }

                    return defaultValue;
                }
            }

            StringBuilder tmp = new StringBuilder(5000);
            GetPrivateProfileString(AppName, key, defaultValue, tmp, 5000, Path.GetFullPath(FileName));

            return tmp.ToString();
        }

        /// <summary>
        /// In XML mode true comes back once the dictionary changes; the disk write happens later on
        /// the save thread.
        /// </summary>
        protected bool WriteString(string key, string val)
        {
            if (IsXmlFormat)
            {
                lock (_LockForXml)
                {
                    LoadKeyValuesInXml();
                    if (_KeyValuesInXml.ContainsKey(key))
                    {
                        _KeyValuesInXml.Remove(key);
                    }
                    _KeyValuesInXml.Add(key, val);
                    ScheduleSaveXml();
                }

                return true;
            }

            return (WritePrivateProfileString(AppName, key, val, Path.GetFullPath(FileName)) != 0);
        }

        /// <summary>
        /// Reads key1, key2, ... and stops at the first empty or missing value, so an empty entry
        /// ends the list.
        /// </summary>
        protected string[] ReadSingleLineStrings(string key)
        {
            List<string> lines = new List<string>();

            for (int i = 1; ; ++i)
            {
                string line = ReadString(key + i, "");
                if (line == "")
                {
                    break;
                }
                lines.Add(line);
            }
            return lines.ToArray();
        }

        protected bool WriteSingleLineStrings(string key, string[] lines)
        {
            int i = 1;
            foreach (var line in lines)
            {
                WriteString(key + i, line);
                ++i;
            }
            // The empty terminator lets a shorter list replace a longer one: lines a and b under
            // Url store Url1=a, Url2=b and an empty Url3, so an older Url4 is never reached.
            WriteString(key + i, "");

            return true;
        }

        protected int ReadInt(string key, int defaultValue)
        {
            // A stored value that isn't an integer makes int.Parse throw.
            return int.Parse(ReadString(key, defaultValue.ToString()));
        }

        protected bool WriteInt(string key, int val)
        {
            return WriteString(key, val.ToString());
        }

        protected bool ReadBool(string key, bool defaultValue)
        {
            // Stored as 1 or 0; any other stored number reads as false.
            return ReadInt(key, defaultValue ? 1 : 0) == 1;
        }

        protected bool WriteBool(string key, bool val)
        {
            return WriteInt(key, val ? 1 : 0);
        }

        /// <summary>
        /// Only absolute URIs pass. A relative one such as /page, or null, is rethrown as a plain
        /// Exception carrying the text and the inner error.
        /// </summary>
        public static void AssertIsUrlFormat(string txt)
        {
            try
            {
                new Uri(txt, UriKind.Absolute);
            }
            catch (Exception e)
            {
                throw new Exception(txt + " is not a correct format of url" + Environment.NewLine + e.ToString());
            }
        }

        protected long ReadLong(string key, long defaultValue)
        {
            return long.Parse(ReadString(key, defaultValue.ToString()));
        }

        protected bool WriteLong(string key, long val)
        {
            return WriteString(key, val.ToString());
        }

        protected string ReadUrl(string key, string defaultValue)
        {
            string url = ReadString(key, defaultValue);

            AssertIsUrlFormat(url);

            return url;
        }

        protected bool WriteUrl(string key, string val)
        {
            AssertIsUrlFormat(val);
            return WriteString(key, val);
        }

        /// <summary>
        /// Stored as raw ticks, so the DateTime's Kind is not kept.
        /// </summary>
        protected DateTime ReadDateTime(string key, DateTime defaultValue)
        {
            return new DateTime(this.ReadLong(key, defaultValue.Ticks));
        }

        protected bool WriteDateTime(string key, DateTime val)
        {
            return WriteLong(key, val.Ticks);
        }

        /// <summary>
        /// Stored as whole milliseconds in an int, so fractions are dropped and only spans up to
        /// about 24.8 days fit.
        /// </summary>
        protected TimeSpan ReadTimeSpan(string key, TimeSpan defaultValue)
        {
            return TimeSpan.FromMilliseconds(ReadInt(key, (int)defaultValue.TotalMilliseconds));
        }

        protected bool WriteTimeSpan(string key, TimeSpan val)
        {
            return WriteInt(key, (int)val.TotalMilliseconds);
        }

        #endregion
    }
}
