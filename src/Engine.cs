/*
 * Base for long-running jobs that run on one worker thread with an optional shared browser. Start
 * stores the option and runs BeforeRunThreadFunc, RunThreadFuncAsync and AfterRunThreadFunc in
 * order on a new thread. Any exception from them goes to OnError, which logs it, snapshots the
 * browser if one is open and calls the option's callback. Stop clears the running flag and waits
 * for the thread, so the subclass's work must poll IsNeedExit to end.
 */
using System;
using System.Threading;

namespace Utilities
{
    /// <summary>
    /// Callbacks a caller supplies to receive status, error and progress text; each may be null,
    /// since the engine invokes them with a null-conditional call.
    /// </summary>
    public abstract class StartEngineOption
    {
        public OnStatusDelegate OnStatus;
        public OnErrorDelegate OnError;
        public OnProgresDelegate OnProgress;
        public virtual bool IsRunInSTAThread => false;
    }




    public abstract class Engine<T> : IDisposable
        where T : StartEngineOption
    {
        protected enum Browsers
        {
            Chrome,
            Firefox,
        }


        bool _Running;

        Thread _RunThread;

        public void Start(T option)
        {
            _Option = option;
            _Running = true;

            _RunThread = new Thread(() =>
            {
                try
                {
                    BeforeRunThreadFunc();
                    RunThreadFuncAsync();
                    AfterRunThreadFunc();
                }
                catch (Exception e)
                {
                    OnError(e.ToString());
                }
            });

            // Apartment state can only be set before the thread starts. Where there are no COM
            // apartments (Linux) the Try call does nothing instead of throwing.
            if (option.IsRunInSTAThread)
            {
                _RunThread.TrySetApartmentState(ApartmentState.STA);
            }

            _RunThread.Start();
        }

        /// <summary>
        /// Blocks until the worker thread returns, which happens only once RunThreadFuncAsync
        /// notices IsNeedExit or finishes.
        /// </summary>
        public void Stop()
        {
            _Running = false;

            if (_RunThread != null)
            {
                if (_RunThread.IsAlive)
                {
                    _RunThread.Join();
                }

                _RunThread = null;
            }

            OnStatus("stopped");
        }
        

        /// <summary>
        /// Only closes the browser; it does not stop the worker thread.
        /// </summary>
        public virtual void Dispose()
        {
            CloseBrowser();
        }

        public bool IsRunning => _Running;

        protected bool IsNeedExit => !_Running;

        protected virtual void BeforeRunThreadFunc()
        {

        }

        protected virtual void AfterRunThreadFunc()
        {

        }

        protected abstract void RunThreadFuncAsync();

        T _Option;

        protected T Option => _Option;

        protected virtual void OnStatus(string msg)
        {
            Utilities.Log.Write(msg);
            this.Option.OnStatus?.Invoke(msg);
        }

        /// <summary>
        /// Logs first, then tries a snapshot before calling the caller's handler, so the saved page
        /// shows the state at the error. A snapshot failure is only logged.
        /// </summary>
        protected virtual void OnError(string msg)
        {
            Utilities.Log.Write("Failed: " + msg);
            try
            {
                if (_Browser != null)
                {
                    BrowserSnapshotManager.SaveSnapshot(_Browser);
                }

            }
            catch (Exception e)
            {
                Utilities.Log.Write("failed to save snapshot:\n" + e.ToString());
            }

            this.Option.OnError?.Invoke(msg);
        }

        protected virtual void OnProgress(string msg)
        {
            this.Option.OnProgress?.Invoke(msg);
        }

        #region Browser

        Browser.Browser _Browser;
        protected Browser.Browser Browser
        {
            get { return _Browser; }
            set { _Browser = value; }
        }

        /// <summary>
        /// Creates and opens the browser only on the first call. Later calls return the same
        /// instance and ignore their arguments until CloseBrowser clears it.
        /// </summary>
        protected Browser.Browser OpenBrowser(Browsers browser = Browsers.Chrome, bool showImage = true, string[] crxPaths = null, bool isUseDefaultProfile = false, bool isUseIncognitoMode = false, bool reuseProfile = false)
        {
            if (_Browser == null)
            {
                _Browser = new Browser.Browser();

                if (browser == Browsers.Chrome)
                {
                    _Browser.Open(showImage, crxPaths, isUseDefaultProfile, isUseIncognitoMode, reuseProfile);
                }
                else if (browser == Browsers.Firefox)
                {
                    _Browser.OpenFirefox(showImage);
                }
                else
                {
                    throw new NotImplementedException("unsupported browser type");
                }
            }

            return _Browser;
        }

        protected void CloseBrowser()
        {
            if (_Browser != null)
            {
                _Browser.Dispose();
                _Browser = null;
            }
        }

        #endregion

        #region Sleep

        /// <summary>
        /// Waits a random span around averageSleep, checking every 500 ms for Stop. An average of
        /// 10 s gives 5 to 15 s, reported as status, and a stop ends the wait within about half a
        /// second.
        /// </summary>
        protected void Sleep(TimeSpan averageSleep)
        {
            var sleep = RandomTimeSpanGenerator.Generate(averageSleep);

            OnStatus("sleep " + sleep.TotalSeconds.ToString("f0") + "s");

            var started = DateTime.UtcNow;

            while (DateTime.UtcNow < started + sleep)
            {
                if (IsNeedExit)
                {
                    return;
                }
                Thread.Sleep(500);
            }
        }
        #endregion
    }
}
