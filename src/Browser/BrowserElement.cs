/*
 * Wraps a Selenium element together with the Browser that owns it, so that XPath searches, text
 * and attribute reads, typing and clicking all work relative to this element. Searches can add a
 * CSS class to the XPath predicate and then keep only elements whose class list holds that exact
 * token. Misses come back as null or an empty array rather than as exceptions. The polling wait
 * and the click fallback call back into these searches and into the owning Browser.
 */
using OpenQA.Selenium;
using System;
using System.Linq;

namespace Utilities.Browser
{
    public class BrowserElement
    {
        /// <summary>
        /// The owning browser; it runs scripts and scrolls for this element and is passed to every
        /// child wrapper.
        /// </summary>
        private Browser _browser;
        private IWebElement _element;

        public BrowserElement(Browser browser, IWebElement element)
        {
            _browser = browser;
            _element = element;
        }

        public IWebElement WebElement
        {
            get { return _element; }
        }

        public bool Contains(string xpath)
        {
            return FindElement(xpath) != null;
        }
        public BrowserElement FindElement(string xpath, string className = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(className))
                {
                    var condition = "";
                    if (xpath.EndsWith("]"))
                    {
                        // Only the final bracket pair is moved into the combined condition;
                        // earlier steps of the path stay unchanged.
                        var start = xpath.LastIndexOf("]");
                        var found = xpath.LastIndexOf("[", start);
                        condition = "(" + xpath.Substring(found + 1, start - found - 1) + ") and ";
                        xpath = xpath.Substring(0, found);
                    }
                    condition += "contains(@class, '" + className + "')";
                    xpath = xpath + "[" + condition + "]";
                }
                // XPath contains() also matches substrings such as "x-large" for "x", so the split
                // keeps only elements with the exact class token.
                var elem = _element.FindElements(By.XPath(xpath))
                    ?.Where(e => string.IsNullOrEmpty(className) || e.GetAttribute("class").Split(' ').Contains(className))
                    .FirstOrDefault();
                // Thrown so that an empty match takes the same null-returning catch path as a
                // Selenium miss.
                if (elem == null)
                    throw new NoSuchElementException();
                return new BrowserElement(_browser, elem);
            }
            catch (NoSuchElementException )
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same class rewrite and exact-token filter as FindElement, but returns every
        /// match, or an empty array when there are none.
        /// </summary>
        public BrowserElement[] FindElements(string xpath, string className = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(className))
                {
                    var condition = "";
                    if (xpath.EndsWith("]"))
                    {
                        var start = xpath.LastIndexOf("]");
                        var found = xpath.LastIndexOf("[", start);
                        condition = "(" + xpath.Substring(found + 1, start - found - 1) + ") and ";
                        xpath = xpath.Substring(0, found);
                    }
                    condition += "contains(@class, '" + className + "')";
                    xpath = xpath + "[" + condition + "]";
                }
                var elems = _element.FindElements(By.XPath(xpath))
                    ?.Where(e => string.IsNullOrEmpty(className) || e.GetAttribute("class").Split(' ').Contains(className))
                    .Select(e => new BrowserElement(_browser, e))
                    .ToArray();
                return elems;
            }
            catch (NoSuchElementException)
            {
                return new BrowserElement[0];
            }
        }

        /// <summary>
        /// Polls FindElement every 100 ms and returns null once the timeout passes; a zero timeout
        /// returns null without a single search.
        /// </summary>
        public BrowserElement WaitUntilElementExist(string xpath, TimeSpan timeout, string className = null)
        {
            var requestTime = DateTime.UtcNow;
            while (DateTime.UtcNow < requestTime + timeout)
            {
                var elem = FindElement(xpath, className);
                if (elem != null)
                    return elem;
                System.Threading.Thread.Sleep(100);
            }
            return null;
        }

        public string TagName
        {
            get
            {
                return _element.TagName;
            }
        }

        public string Text
        {
            get
            {
                // textContent includes hidden text, unlike TextOnScreen, which is the text
                // Selenium reports as rendered.
                return GetAttribute("textContent");
            }
            set
            {
                // Assigns innerHTML, so the value is parsed as markup and replaces all child
                // nodes.
                _browser.ExecuteJavascript(
                    "var element = arguments[0];element.innerHTML=arguments[1];",
                    WebElement, value);
            }
        }

        public string TextOnScreen
        {
            get { return _element.Text; }
        }

        public System.Drawing.Point Position
        {
            get { return _element.Location; }
        }

        public System.Drawing.Size Size
        {
            get { return _element.Size; }
        }

        public bool IsDisplayed
        {
            get
            {
                try
                {
                    // An element detached from the page counts as not displayed instead of
                    // throwing.
                    return _element.Displayed;
                }
                catch (StaleElementReferenceException)
                {
                    return false;
                }
            }
        }

        public string GetAttribute(string attrName)
        {
            return _element.GetAttribute(attrName);
        }

        public bool HasClass(string className)
        {
            // RemoveEmptyEntries ignores the blanks left by repeated spaces between class names.
            return GetAttribute("class")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Contains(className);
        }

        /// <summary>
        /// Types the text in ChunkLen pieces; 300 characters go as 128, 128 and 44, and an empty
        /// string sends nothing.
        /// </summary>
        public void SendKeys(string txt)
        {
            while (txt.Length > 0)
            {
                string send;
                if (txt.Length > ChunkLen)
                {
                    send = txt.Substring(0, ChunkLen);
                    txt = txt.Substring(ChunkLen);
                }
                else
                {
                    send = txt;
                    txt = "";
                }
                _element.SendKeys(send);
            }
        }
        private const int ChunkLen = 128;

        public void Click()
        {
            _element.Click();
        }

        public void BringToCenterThenClick()
        {
            // The first failure of any kind triggers a scroll to centre and one retry; a failure
            // on the retry propagates.
            try
            {
                Click();
            }
            catch
            {
                try
                {
                    _browser.BringElementToCenter(this);
                    Click();
                }
                catch
                {
                    throw;
                }
            }
        }
    }
}
