// Reads a page's posts into posts.csv in the current directory.
using System;
using System.IO;
using System.Threading;
using Utilities;
using Utilities.Facebook;

namespace Example
{
    /// <summary>
    /// ExampleConfiguration reads PageUrl from the settings section named by AppName. The second
    /// argument to ReadUrl is the value used when that key is absent.
    /// </summary>
    class ExampleConfiguration : Configuration
    {
        protected override string AppName => "Example";

        // Set in config.ini: <Example><PageUrl>https://www.facebook.com/...</PageUrl></Example>
        public string PageUrl => ReadUrl("PageUrl", "https://www.facebook.com/testpage");
    }

    class ExampleOption : StartEngineOption
    {
        public string PageUrl;
        public string CsvFile = "posts.csv";
        /// <summary>
        /// Done is the only thing Main waits on. AfterRunThreadFunc, OnError and Ctrl+C each set
        /// it, so any of them ends the wait.
        /// </summary>
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
    }

    class ExampleEngine : Engine<ExampleOption>
    {
        /// <summary>
        /// Opens a browser and loads the page, then starts the CSV with a header row. It then pulls
        /// batches of posts and appends one row per post. The loop ends when a batch comes back
        /// null or empty, or when an exit is requested.
        /// </summary>
        protected override void RunThreadFuncAsync()
        {
            var browser = OpenBrowser();
            var page = new Page(Option.PageUrl);
            OnStatus("loading " + page.Url);
            page.Load(browser);

            // File.Delete does not throw for a missing file, so each run starts the CSV over,
            // holding only the header row written next.
            File.Delete(Option.CsvFile);
            CsvWriter.Append(Option.CsvFile, "Id", "AuthorName", "Message", "TimeString");

            int count = 0;
            while (!IsNeedExit)
            {
                var posts = page.LoadPosts(browser);
                if (posts == null || posts.Length == 0)
                    break;

                foreach (var post in posts)
                {
                    // Returning here skips the final status line, so a stopped run reports only
                    // the progress messages it already sent.
                    if (IsNeedExit)
                        return;
                    post.Load(browser);
                    CsvWriter.Append(Option.CsvFile, post.Id, post.AuthorName, post.Message, post.TimeString);
                    // count is incremented before the message is built, so the first post reports
                    // "1 posts".
                    OnProgress(++count + " posts");
                }
            }
            OnStatus("wrote " + count + " posts of " + page.Name + " to " + Path.GetFullPath(Option.CsvFile));
        }

        protected override void AfterRunThreadFunc()
        {
            Option.Done.Set();
        }
    }

    static class Program
    {
        static void Main()
        {
            var option = new ExampleOption { PageUrl = new ExampleConfiguration().PageUrl };
            option.OnStatus = msg => Console.WriteLine("status: " + msg);
            option.OnProgress = msg => Console.WriteLine("progress: " + msg);
            // An error skips AfterRunThreadFunc, so it ends the wait too.
            option.OnError = msg => { Console.WriteLine("error: " + msg); option.Done.Set(); };
            // Ctrl+C stops the worker at its next IsNeedExit check.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; option.Done.Set(); };

            using (var engine = new ExampleEngine())
            {
                engine.Start(option);
                // The main thread blocks here until one of the three Done setters fires; Stop then
                // ends the worker at its next IsNeedExit check.
                option.Done.WaitOne();
                engine.Stop();
            }
        }
    }
}
