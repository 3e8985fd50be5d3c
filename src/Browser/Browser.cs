using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Firefox;
using System;
using System.IO;

namespace Utilities.Browser
{
    /// <summary>
    /// Drives one Chrome or Firefox window through Selenium. Lookups over the whole page go
    /// through the page's html element, so they follow BrowserElement's rules.
    /// </summary>
    public class Browser : IDisposable
    {
        private IWebDriver _Driver;

        /// <summary>
        /// With none of the profile options, Chrome starts on a fresh profile. reuseProfile keeps
        /// one profile folder under the current directory, so a login lasts across runs.
        /// </summary>
        public void Open(bool showImage, string[] crxPaths, bool isUseDefaultProfile, bool isUseIncognitoMode, bool reuseProfile)
        {
            var options = new ChromeOptions();
            if (!showImage)
                options.AddUserProfilePreference("profile.managed_default_content_settings.images", 2);
            if (crxPaths != null)
                options.AddExtensions(crxPaths);
            if (isUseDefaultProfile)
                options.AddArgument("user-data-dir=" + (OperatingSystem.IsWindows()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "chromium")));
            else if (reuseProfile)
                options.AddArgument("user-data-dir=" + Path.GetFullPath(ProfileFolderName));
            if (isUseIncognitoMode)
                options.AddArgument("incognito");

            _Driver = new ChromeDriver(options);
        }
        private const string ProfileFolderName = "chrome_profile";

        public void OpenFirefox(bool showImage)
        {
            var options = new FirefoxOptions();
            if (!showImage)
                options.SetPreference("permissions.default.image", 2);

            _Driver = new FirefoxDriver(options);
        }

        public void Dispose()
        {
            _Driver?.Quit();
            _Driver = null;
        }

        public void GoTo(string url)
        {
            _Driver.Navigate().GoToUrl(url);
        }

        public string Url => _Driver.Url;
        public string Title => _Driver.Title;
        public string PageSource => _Driver.PageSource;

        #region Elements

        private BrowserElement Root => new BrowserElement(this, _Driver.FindElement(By.XPath("/html")));

        public BrowserElement FindElement(string xpath, string className = null)
        {
            return Root.FindElement(xpath, className);
        }

        public BrowserElement[] FindElements(string xpath, string className = null)
        {
            return Root.FindElements(xpath, className);
        }

        public BrowserElement WaitUntilElementExist(string xpath, TimeSpan timeout, string className = null)
        {
            return Root.WaitUntilElementExist(xpath, timeout, className);
        }

        public bool ContainsElement(string xpath)
        {
            return Root.Contains(xpath);
        }

        /// <summary>
        /// Returns null when nothing holds the focus.
        /// </summary>
        public BrowserElement GetFocusedElement()
        {
            var elem = _Driver.SwitchTo().ActiveElement();
            return elem == null ? null : new BrowserElement(this, elem);
        }

        #endregion

        #region Script and scrolling

        public object ExecuteJavascript(string script, params object[] args)
        {
            return ((IJavaScriptExecutor)_Driver).ExecuteScript(script, args);
        }

        public void BringElementToCenter(BrowserElement element)
        {
            ExecuteJavascript("arguments[0].scrollIntoView({block: 'center', inline: 'center'});", element.WebElement);
        }

        public void ScrollToBottom()
        {
            ExecuteJavascript("window.scrollTo(0, document.documentElement.scrollHeight);");
        }

        public bool IsAtBottom => (bool)ExecuteJavascript(
            "return window.innerHeight + window.scrollY >= document.documentElement.scrollHeight - 1;");

        /// <summary>
        /// True when the element's center is on screen and not hidden by a scrolled list.
        /// </summary>
        public bool IsElementInViewPort(BrowserElement element)
        {
            return (bool)ExecuteJavascript(
                "var r = arguments[0].getBoundingClientRect();" +
                "var e = document.elementFromPoint(r.left + r.width / 2, r.top + r.height / 2);" +
                "return e != null && arguments[0].contains(e);", element.WebElement);
        }

        /// <summary>
        /// Scrolls the nearest scrollable element that holds the element by y pixels.
        /// </summary>
        public void ScrollElementY(BrowserElement element, int y)
        {
            ExecuteJavascript(
                "var e = arguments[0].parentElement;" +
                "while (e && !(e.scrollHeight > e.clientHeight && /auto|scroll/.test(getComputedStyle(e).overflowY))) e = e.parentElement;" +
                "(e || document.scrollingElement).scrollTop += arguments[1];", element.WebElement, y);
        }

        #endregion

        #region Tabs

        public string CurrentTabId => _Driver.CurrentWindowHandle;

        /// <summary>
        /// Opens an empty tab and stays on the current one; returns the new tab's id.
        /// </summary>
        public string OpenNewTab()
        {
            var current = CurrentTabId;
            var id = _Driver.SwitchTo().NewWindow(WindowType.Tab).CurrentWindowHandle;
            SwitchTabTo(current);
            return id;
        }

        public void SwitchTabTo(string tabId)
        {
            _Driver.SwitchTo().Window(tabId);
        }

        /// <summary>
        /// Closes the current tab; switch to another before using the browser again.
        /// </summary>
        public void CloseTab()
        {
            _Driver.Close();
        }

        #endregion

        public void SaveScreenshotAsPNG(string path)
        {
            ((ITakesScreenshot)_Driver).GetScreenshot().SaveAsFile(path);
        }
    }
}
