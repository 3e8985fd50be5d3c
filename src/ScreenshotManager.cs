using System;
using System.IO;

namespace Utilities
{
    /// <summary>
    /// Keeps the "screenshots" folder, relative to the current directory, from growing.
    /// </summary>
    public static class ScreenshotManager
    {
        const string folderName = "screenshots";

        /// <summary>
        /// true removes files over three days old, false removes all. A missing folder and a file
        /// that can't be deleted are ignored.
        /// </summary>
        public static void Clean(bool onlyOldFiles)
        {
            if (!Directory.Exists(folderName))
                return;

            var now = DateTime.Now;
            foreach (string f in Directory.GetFiles(folderName))
            {
                try
                {
                    if (!onlyOldFiles || now > new FileInfo(f).LastWriteTime + TimeSpan.FromDays(3))
                    {
                        File.Delete(f);
                    }
                }
                catch
                {

                }
            }
        }
    }
}
