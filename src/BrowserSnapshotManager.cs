/*
 * Saves the browser's page source and a PNG screenshot into a snapshots folder. The first call in
 * a process creates that folder, prunes old files and calls ScreenshotManager.Clean(true). The
 * static flag keeps this housekeeping to one run.
 */
using System;
using System.IO;
using System.Linq;

namespace Utilities
{
    static class BrowserSnapshotManager
    {
        static bool _IsFirstSaveSnapshot = true;
        const string folderName = "snapshots";
        public static void SaveSnapshot(Browser.Browser browser)
        {
            DateTime now = DateTime.Now;

            if (_IsFirstSaveSnapshot)
            {
                if (!Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }

                // delete too old snapshots.
                var fileList = Directory.GetFiles(folderName)
                    .OrderBy(f => new FileInfo(f).LastWriteTimeUtc.Ticks).ToList();

                // Files are sorted oldest first. The loop takes from the front while over 200
                // remain or the oldest is over three days old, deleting each only if its local
                // write time is over three days old and ignoring errors.
                while (fileList.Count > 200 || fileList.Count > 0 && DateTime.UtcNow > new FileInfo(fileList[0]).LastWriteTimeUtc + TimeSpan.FromDays(3))
                {
                    string path = fileList[0];
                    fileList.RemoveAt(0);

                    try
                    {
                        var info = new FileInfo(path);
                        if (now > info.LastWriteTime + TimeSpan.FromDays(3))
                        {
                            File.Delete(path);
                        }
                    }
                    catch
                    {

                    }
                }

                ScreenshotManager.Clean(true);

                _IsFirstSaveSnapshot = false;
            }

            // save

            string htmlFileName = now.ToString("yyyyMMddHHmmss") + ".html";
            // Both names reuse now, so a page and its image share one timestamp.
            string screenshotFileName = now.ToString("yyyyMMddHHmmss") + ".png";
            string pageSource = browser.PageSource;
            File.WriteAllText(Path.Combine(folderName, htmlFileName), pageSource);
            browser.SaveScreenshotAsPNG(Path.Combine(folderName, screenshotFileName));
        }
    }
}
