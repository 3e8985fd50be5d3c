/*
 * Tests Engine's lifecycle through TestEngine, which records each hook it runs and the thread it
 * ran on. The tests check that Start runs before, run and after in that order on one thread other
 * than the caller's. Stop must cut a long Sleep short and report "stopped". An exception in the
 * run step must reach OnError and skip the after step. It must also save a snapshot of the open
 * browser page while removing old screenshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Utilities.Tests
{
    public class EngineTests
    {
        class TestOption : StartEngineOption
        {
            /// <summary>
            /// Sta lets a test choose IsRunInSTAThread for each option object.
            /// </summary>
            public bool Sta;
            public override bool IsRunInSTAThread => Sta;
        }

        class TestEngine : Engine<TestOption>
        {
            /// <summary>
            /// Steps and Threads are filled on the worker thread and read only after Stop has
            /// returned.
            /// </summary>
            public readonly List<string> Steps = new List<string>();
            public readonly HashSet<int> Threads = new HashSet<int>();
            /// <summary>
            /// Run does nothing by default, so a test that sets no delegate checks only the three
            /// hooks.
            /// </summary>
            public Action<TestEngine> Run = e => { };

            void Step(string name)
            {
                Steps.Add(name);
                Threads.Add(Environment.CurrentManagedThreadId);
            }

            protected override void BeforeRunThreadFunc() => Step("before");
            protected override void AfterRunThreadFunc() => Step("after");
            protected override void RunThreadFuncAsync()
            {
                Step("run");
                Run(this);
            }

            public void Report(string msg)
            {
                OnStatus(msg);
                OnProgress(msg + "%");
            }

            /// <summary>
            /// These wrappers let the Run delegates call the protected Sleep and OpenBrowser.
            /// </summary>
            public new void Sleep(TimeSpan t) => base.Sleep(t);
            public Browser.Browser OpenBrowser() => base.OpenBrowser();
        }

        static readonly string[] AllSteps = { "before", "run", "after" };

        [Fact]
        public void StartRunsStepsOnOwnThreadAndStopEndsSleep()
        {
            var status = new List<string>();
            var progress = new List<string>();
            var sleeping = new ManualResetEventSlim();
            var option = new TestOption
            {
                OnStatus = m => { lock (status) status.Add(m); if (m.StartsWith("sleep ")) sleeping.Set(); },
                OnProgress = m => progress.Add(m),
            };
            using (var engine = new TestEngine { Run = e => { e.Report("50"); e.Sleep(TimeSpan.FromMinutes(2)); } })
            {
                engine.Start(option);
                Assert.True(engine.IsRunning);
                // Waiting for that signal makes sure Stop is called while the worker is inside the
                // two-minute Sleep.
                Assert.True(sleeping.Wait(TimeSpan.FromSeconds(10)));
                var started = DateTime.UtcNow;
                engine.Stop();
                // Stop returning within 5 seconds shows it ends the two-minute Sleep instead of
                // waiting it out.
                Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
                Assert.False(engine.IsRunning);
                Assert.Equal(AllSteps, engine.Steps);
                Assert.Single(engine.Threads);
                // All three hooks ran on the same single thread, and it is not the test's own
                // thread.
                Assert.DoesNotContain(Environment.CurrentManagedThreadId, engine.Threads);
                Assert.Equal("50", status[0]);
                // The first status is the one from Report, and the last is the "stopped" status
                // that Stop reports.
                Assert.Equal("stopped", status.Last());
                Assert.Equal(new[] { "50%" }, progress);
            }
        }

        // BrowserSnapshotManager cleans only on its first save per process: no other test may save one.
        [Fact]
        public void ErrorSavesSnapshotCleansScreenshotsAndSkipsAfter()
        {
            // Removing snapshots first lets the checks below count exactly one saved HTML and one
            // PNG.
            if (Directory.Exists("snapshots"))
                Directory.Delete("snapshots", true);
            Directory.CreateDirectory("screenshots");
            var old = Path.Combine("screenshots", "old.png");
            File.WriteAllText(old, "");
            // old.png is four days old, past ScreenshotManager.Clean's three-day limit, so it must
            // be removed; recent.png must stay.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-4));
            var recent = Path.Combine("screenshots", "recent.png");
            File.WriteAllText(recent, "");
            var page = Path.GetFullPath("engine-test.html");
            File.WriteAllText(page, "<html><body><p>engine page</p></body></html>");

            var errors = new List<string>();
            using (var engine = new TestEngine
            {
                Run = e =>
                {
                    // A browser opened and pointed at the page gives the snapshot the "engine
                    // page" text to save.
                    e.OpenBrowser().GoTo(new Uri(page).AbsoluteUri);
                    throw new InvalidOperationException("broken run");
                }
            })
            {
                engine.Start(new TestOption { OnError = m => errors.Add(m) });
                engine.Stop();
                // The exception ended the run before "after", so only two steps were recorded.
                Assert.Equal(new[] { "before", "run" }, engine.Steps);
                Assert.Contains("broken run", Assert.Single(errors));
                Assert.Contains("engine page", File.ReadAllText(Assert.Single(Directory.GetFiles("snapshots", "*.html"))));
                Assert.Single(Directory.GetFiles("snapshots", "*.png"));
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
            }
        }

        [Fact]
        public void StaOptionRunsWorker()
        {
            var errors = new List<string>();
            using (var engine = new TestEngine())
            {
                // With the STA option and an empty run, all three hooks must still complete
                // without any error.
                engine.Start(new TestOption { Sta = true, OnError = m => errors.Add(m) });
                engine.Stop();
                Assert.Equal(AllSteps, engine.Steps);
                Assert.Empty(errors);
            }
        }
    }
}
