/*
 * Works with a post search results page on the full site. It can switch the ordering to Most
 * Recent and lists each result block that has a readable post link as a Result. It loads more
 * results by scrolling to the bottom, while HasMoreResults checks the progress indicator. Each
 * Result lazily reads and caches its post URL, author name and link, and UTC time from its
 * container div, and its getters throw when the expected element is absent.
 */
using System;
using System.Linq;
using OpenQA.Selenium;
using Utilities.Browser;

namespace Utilities.FacebookWebPage
{
    public class WWWSearchPostResult
    {
        private Browser.Browser _Browser;
        public WWWSearchPostResult(Browser.Browser browser)
        {
            _Browser = browser;
        }

        public void OrderSearchResultByMostRecent()
        {
            var filterElements = _Browser.FindElements("//div[@data-testid='filters_section']");//two filter element pairs:one for content category, another for result order
            foreach (var fel in filterElements)
            {
                // Each filter section is searched for a Most Recent option. The first one found is
                // activated with Enter, and the method returns after a 2 second wait.
                var mrBut = fel.FindElement(".//span[text()='Most Recent']/..");
                if (mrBut != null)
                {
                    mrBut.SendKeys(Keys.Enter);
                    System.Threading.Thread.Sleep(2000);
                    return;
                }
            }
            throw new Exception("cant find Most Recent button");
        }

        public Result[] GetResultsOnPage()
        {
            var containerDivs = _Browser.FindElements("//div[@data-bt]");
            // Keeps only blocks whose UrlOfPost can be read. Reading it also caches the URL in
            // each kept Result.
            return Array.ConvertAll(containerDivs, div => new Result(div))
                .Where(res =>
                {
                    try
                    {
                        var url = res.UrlOfPost;
                    }
                    catch
                    {
                        return false;
                    }
                    return true;
                })
                .ToArray();
        }
        public class Result
        {
            private BrowserElement _ContainerDiv;

            public Result(BrowserElement containerDiv)
            {
                _ContainerDiv = containerDiv;
            }

            private string _Url = null;
            public string UrlOfPost
            {
                get
                {
                    if (_Url == null)
                    {
                        // The post link is two levels above the span found with
                        // FindElement(".//span", "timestampContent").
                        var anc = _ContainerDiv.FindElement(".//span", "timestampContent")?.FindElement("../..");
                        if (anc == null)
                            throw new Exception("cant find anchor");
                        _Url = anc.GetAttribute("href");
                    }
                    return _Url;
                }
            }

            private BrowserElement GetAnchorOfAuthor()
            {
                //find anchor of author with text
                Func<string, BrowserElement> finder = xpath =>
                {
                    // Returns the first anchor with non-blank text, so empty anchors such as image
                    // links are skipped.
                    foreach (var a in _ContainerDiv.FindElements(xpath))
                        if (a.Text.Trim().Length > 0)
                            return a;
                    return null;
                };

                //post of user ?hovercard=/ajax/hovercard/user.php?
                var anc = finder(".//a[starts-with(@data-hovercard, '/ajax/hovercard/user.php?')]");
                if (anc != null) return anc;

                //post of page ?hovercard=/ajax/hovercard/page.php?
                anc = finder(".//a[starts-with(@data-hovercard, '/ajax/hovercard/page.php?')]");
                if (anc != null) return anc;

                throw new Exception("cant find anchor of author");
            }
            private string _AuthorName = null;
            public string AuthorName
            {
                get
                {
                    if (_AuthorName == null)
                    {
                        // AuthorName and AuthorUrl each run their own anchor search and cache
                        // their values separately.
                        var anc = GetAnchorOfAuthor();
                        _AuthorName = anc.Text.Trim();
                    }
                    return _AuthorName;
                }
            }
            private string _AuthorUrl = null;
            public string AuthorUrl
            {
                get
                {
                    if (_AuthorUrl == null)
                    {
                        var anc = GetAnchorOfAuthor();
                        _AuthorUrl = anc.GetAttribute("href");
                    }
                    return _AuthorUrl;
                }
            }

            private DateTime? _TimeUTC = null;
            public DateTime TimeUTC
            {
                get
                {
                    if (_TimeUTC == null)
                    {
                        var tsSpan = _ContainerDiv.FindElement(".//span", "timestampContent");
                        var parAnc = tsSpan?.FindElement("..");
                        if (parAnc == null)
                            throw new Exception("cant find timestamp");
                        // data-utime is treated as seconds since 1970 and multiplied by 1000 to
                        // give milliseconds. For example, 1000 becomes 1,000,000 ms, which is
                        // 1970-01-01 00:16:40.
                        var us = long.Parse(parAnc.GetAttribute("data-utime"));
                        _TimeUTC = Epoch + TimeSpan.FromMilliseconds(us * 1000);
                    }
                    return _TimeUTC.Value;
                }
            }
        }

        /// <summary>
        /// This DateTime has unspecified kind; TimeUTC treats the sum as UTC.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        public bool HasMoreResults
        {
            get
            {
                var loadingDiv = _Browser.FindElement("//div[@id='content_container']//span[@role='progressbar']/../../..");
                // More results are reported when no progress element is found or when it lacks the
                // hidden_elem class.
                return loadingDiv == null || !loadingDiv.HasClass("hidden_elem");
            }
        }

        public void LoadMoreResults()
        {
            // Scrolling to the bottom lets the page load the next batch; the new blocks are then
            // read by GetResultsOnPage.
            _Browser.ScrollToBottom();
        }
    }
}
