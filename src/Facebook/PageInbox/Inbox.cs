/*
 * Automates a page's message inbox in the browser. Inbox turns a page URL into its inbox URL,
 * opens it, and treats the view as loaded once a visible reply textarea exists. It lists the
 * conversation rows as Thread objects and scrolls the list to bring in more rows. Each Thread
 * wraps one row element and lazily reads and caches its fields; UserProfileUrl, Id and Send click
 * the row, which changes the conversation open in the browser. GetThreadsOnBrowser stores its
 * result so that the next ScrollDownThreadList can reuse it without querying again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Utilities.Browser;

namespace Utilities.Facebook.PageInbox
{
    public class Inbox
    {
        public Inbox(string pageUrl)
        {
            var id = UrlHelper.GetIdOfPageFromUrl(pageUrl);
            PageUrl = "https://www.facebook.com/" + id;
        }
        public string PageUrl { get; private set; }
        public string PageId => UrlHelper.GetIdOfPageFromUrl(PageUrl);
        public string InboxUrl => PageUrl + "/inbox";

        public void Open(Browser.Browser browser)
        {
            browser.GoTo(InboxUrl);

            //wait for threads
            var startTime = DateTime.UtcNow;
            // Polls once a second for up to 30 seconds and returns as soon as the reply box is
            // shown. Otherwise the TimeoutException below is thrown.
            while (DateTime.UtcNow < startTime + TimeSpan.FromSeconds(30))
            {
                // System.Threading.Thread is written out in full because Thread in this namespace
                // names the conversation-row class.
                System.Threading.Thread.Sleep(1000);
                if (!IsLoadingThread(browser))
                    return;//done
            }

            throw new TimeoutException("timeout in loading inbox threads");
        }
        public bool IsLoadingThread(Browser.Browser browser)
        {
            var reply = GetInputTextArea(browser);
            // Counts as still loading when no matching textarea exists or when it is hidden.
            return reply == null || !reply.IsDisplayed;
        }

        public BrowserElement GetInputTextArea(Browser.Browser browser)
        {
            // Textareas whose class contains textMetrics are excluded, so only the reply input
            // matches.
            return browser.FindElement("//textarea[not(contains(@class, 'textMetrics'))]");
        }

        private Thread[] _GetThreadsOnBrowserCache = null;
        public Thread[] GetThreadsOnBrowser(Browser.Browser browser)
        {
            var res = new List<Thread>();
            var container = browser.FindElement("//div[contains(@class, '_24tx')]");
            foreach (var threadRoot in container.FindElements("./div"))
            {
                var thr = new Thread(browser, threadRoot,this);
                // Rows whose name or timestamp cannot be read are dropped. The Thread constructor
                // has already evaluated IsValid.
                if (thr.IsValid)
                    res.Add(thr);
            }
            // Caches the list for the next ScrollDownThreadList call.
            _GetThreadsOnBrowserCache = res.ToArray();
            return res.ToArray();
        }

        public void ScrollDownThreadList(Browser.Browser browser)
        {
            var threads = _GetThreadsOnBrowserCache ?? GetThreadsOnBrowser(browser);
            // The cache is cleared after one use, so a later scroll queries the rows again. With
            // no rows, fst is null and reading its header throws.
            _GetThreadsOnBrowserCache = null;

            //find top and bottom thread
            var fst = threads.FirstOrDefault();
            var snd = threads.LastOrDefault();
            var lst=threads.Length - 1;
            // Walks back from the last row to the lowest row whose header is in the viewport. The
            // walk stops at index 1, so it never reaches the first row.
            while (lst > 1 && !(browser.IsElementInViewPort(snd.Header)))
            {
                lst--;
                snd = threads[lst];
            }

            //calc scroll size delta
            var fy = fst.Header.Position.Y + fst.Header.Size.Height;
            // The delta runs from the bottom edge of the first row to the top of that visible row.
            // For example, a first row at y=100 with height 60 and a visible row at y=700 give
            // 700-160=540.
            var sy = snd.Header.Position.Y;

            browser.ScrollElementY(snd.Header, (sy - fy));

            //wait for threads
            var startTime = DateTime.UtcNow;
            // Waits at most 2 seconds in 100 ms steps and, unlike Open, does not throw if loading
            // is still going on.
            while (DateTime.UtcNow < startTime + TimeSpan.FromSeconds(2))
            {
                System.Threading.Thread.Sleep(100);
                if (!IsLoadingThread(browser))
                    break;// done                
            }
        }
    }
    
    /// <summary>
    /// One conversation row of the inbox list. It holds the browser, the row element and the owning
    /// Inbox.
    /// </summary>
    public class Thread
    {
        /// <summary>
        /// The constructor evaluates IsValid at once, so UserName and Timestamp are read and cached
        /// when the object is built.
        /// </summary>
        internal Thread(Browser.Browser browser, BrowserElement container,Inbox owner)
        {
            Browser = browser;
            Header = container;
            _Inbox = owner;

            //to force loading all property
            var b = IsValid;
        }
        /// <summary>
        /// A null field means the value has not been read yet. Each getter fills its field on first
        /// access and returns the cached value after that.
        /// </summary>
        private float? _timestamp = null;
        private string _UserName = null;
        private string _UserProfilePictureUrl = null;
        private string _UserProfileUrl = null;
        private bool? _IsValid = null;
        private string _Id = null;

        private Browser.Browser Browser;
        public BrowserElement Header;
        private Inbox _Inbox;

        public float Timestamp
        {
            get
            {
                if (!_timestamp.HasValue)
                {
                    var str = Header.FindElement(".//abbr[contains(@class, 'timestamp')]").GetAttribute("data-utime").Trim();
                    // The data-utime text is parsed with the current culture. A missing abbr or
                    // text that is not a number throws, and IsValid turns that into false.
                    _timestamp=float.Parse(str);
                }
                return _timestamp.Value;
            }
        }

        public string UserName
        {
            get
            {
                if (_UserName == null)
                {
                    var nameAnchor = Header.FindElement(".//div[contains(@class, '_4k8x')]");
                    // A trailing ellipsis is removed, so a cut-off name is kept without the '…'
                    // marker.
                    _UserName = nameAnchor.Text.Trim().TrimEnd('…');
                }
                return _UserName;
            }
        }

        public string UserProfilePictureUrl
        {
            get
            {
                if (_UserProfilePictureUrl == null)
                {
                    var pictureImg = Header.FindElement(".//div[contains(@class, '_4k8w')]//img");
                    _UserProfilePictureUrl = pictureImg.GetAttribute("src");
                }
                return _UserProfilePictureUrl;
            }
        }

        public string UserProfileUrl
        {
            get
            {
                if (_UserProfileUrl == null)
                {
                    Func<string> getFun = () =>
                    {
                        var profileAnchor = Browser.WaitUntilElementExist("//a[text()='View Profile']", TimeSpan.FromSeconds(30));
                        return profileAnchor.GetAttribute("href");
                    };
                    //click member item to show the profile url
                    Header.Click();
                    System.Threading.Thread.Sleep(100);
                    _UserProfileUrl = getFun();
                }
                return _UserProfileUrl;
            }
        }

        public bool IsValid
        {
            get
            {
                // Any exception while reading the name or timestamp marks the row invalid. The
                // result is cached, so the check runs only once.
                if (_IsValid.HasValue == false)
                    try
                    {
                        var x = UserName; var t = Timestamp;
                        _IsValid = true;
                    }
                    catch
                    {
                        _IsValid = false;
                    }
                return _IsValid.Value;
            }
        }

        public string Id
        {
            get
            {
                if (_Id == null)
                {
                    // Clicking selects the conversation, and the id is read from the
                    // selected_item_id parameter of the browser URL. The id is null if that
                    // parameter is absent.
                    Header.Click();
                    _Id = GetItemIdFromUrl(Browser.Url);
                }
                return _Id;
            }
        }
        public static string GetItemIdFromUrl(string url)
        {
            var startIdx = url.IndexOf("selected_item_id=");
            if (startIdx < 0)
                return null;
            var tmp = url.Substring(startIdx);
            var endIdx = tmp.IndexOfAny("/?".ToCharArray());
            if (endIdx != -1)
                tmp = tmp.Substring(0, endIdx);
            return tmp.Split('=')[1];
        }

        public void Send(Browser.Browser browser, string message)
        {
            Header.Click();

            // Blocks with no time limit until the reply textarea is visible.
            while (_Inbox.IsLoadingThread(browser))
                System.Threading.Thread.Sleep(500);
            _Inbox.GetInputTextArea(browser).SendKeys(message);

            //find submitbutton
            var sendBut = browser.FindElement("//button[@type='submit' and text()='Send']");
            // The message has already been typed when this exception is thrown.
            if (sendBut == null)
                throw new Exception("cant find Send button");
            sendBut.Click();
        }
    }
}
