/*
 * Appends timestamped lines to error.log in the working directory. The first call in a process
 * moves any existing error.log into the oldlog folder under a name stamped with the current time.
 * It then deletes files in that folder older than three days, swallowing every error in that
 * housekeeping.
 */
using System;
using System.IO;
using System.Threading;

namespace Utilities
{
    public class ErrorLog
    {
        private const string OLD_LOG_FOLDER_NAME = "oldlog";
        static bool _IsFirstWrite = true;
        private const string FILE_NAME = "error.log";

        public static void Write(string msg)
        {
            if (_IsFirstWrite)
            {
                try
                {
                    if (!Directory.Exists(OLD_LOG_FOLDER_NAME))
                    {
                        Directory.CreateDirectory(OLD_LOG_FOLDER_NAME);
                    }

                    if (File.Exists(FILE_NAME))
                        File.Move(FILE_NAME, Path.Combine(OLD_LOG_FOLDER_NAME, Path.GetFileNameWithoutExtension(FILE_NAME) + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log"));

                    // delete too old logs.
                    var now = DateTime.Now;

                    foreach (string f in Directory.GetFiles(OLD_LOG_FOLDER_NAME))
                    {
                        try
                        {
                            var info = new FileInfo(f);
                            if (now > info.LastWriteTime + TimeSpan.FromDays(3))
                            {
                                File.Delete(f);
                            }
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {
                    // do not display errors on file operation. just continue.
                }
                finally
                {
                    // Cleared in finally so the rotation is tried once per process even if it
                    // fails.
                    _IsFirstWrite = false;
                }
            }

            // Up to five attempts 500 ms apart cover the file being briefly held by another
            // writer; after the fifth failure the message is dropped without error.
            for (int i = 0; i < 5; ++i)
            {
                try
                {
                    using (StreamWriter w = new StreamWriter(FILE_NAME, true))
                    {
                        // Timestamp is local time to the millisecond with no separators, followed
                        // by a space and the message.
                        w.WriteLine(string.Join(" ", new string[] { DateTime.Now.ToString("yyyyMMddHHmmssfff"), msg }));
                    }
                }
                catch
                {
                    Thread.Sleep(500);
                    continue;
                }

                break;
            }
        }
    }
}
