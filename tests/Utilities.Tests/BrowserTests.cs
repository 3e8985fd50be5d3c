/*
 * Checks Browser against a small local HTML file, using one Chrome that BrowserFixture shares
 * across every test in the class. The constructor runs before each test, rewrites the file and
 * navigates to it. Each test therefore starts unscrolled on the same page with the first tab
 * current, whatever the previous test did.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Utilities.Tests
{
    public class BrowserTests : IClassFixture<BrowserFixture>
    {
        readonly Browser.Browser _Browser;

        public BrowserTests(BrowserFixture fixture)
        {
            _Browser = fixture.Browser;
            // The page holds two divs whose classes differ only by whole token ("btn-primary"
            // against "x btn"), a paragraph with a hidden span, and a textarea. A 5000px spacer
            // makes the page taller than the window.
            var page = Path.GetFullPath("browser-test.html");
            File.WriteAllText(page, "<html><head><title>T</title></head><body>" +
                "<div class='btn-primary'>A</div><div id='b' class='x btn'>B</div>" +
                "<p id='p'>seen<span style='display:none'> hidden</span></p>" +
                "<textarea id='t'></textarea><div style='height:5000px'></div></body></html>");
            _Browser.GoTo(new Uri(page).AbsoluteUri);
        }

        [Fact]
        public void FindElementWithClassMatchesWholeTokenOnly()
        {
            // The class filter matches whole tokens: the first div, whose only class is
            // btn-primary, is skipped for "btn", and the second div, "x btn", does not match
            // "btn-primary".
            Assert.Equal("B", _Browser.FindElement("//div", "btn").Text);
            Assert.Equal("B", _Browser.FindElement("//div[@id='b']", "btn").Text);
            Assert.Single(_Browser.FindElements("//div", "btn"));
            Assert.Null(_Browser.FindElement("//div[@id='b']", "btn-primary"));
            Assert.Empty(_Browser.FindElements("//nav"));
            Assert.False(_Browser.ContainsElement("//nav"));
            Assert.Equal("T", _Browser.Title);
        }

        [Fact]
        public void WaitUntilElementExistGivesNullAfterTimeout()
        {
            var started = DateTime.UtcNow;
            // A lookup that never matches returns null instead of throwing, and only after the
            // whole one-second timeout has passed.
            Assert.Null(_Browser.WaitUntilElementExist("//nav", TimeSpan.FromSeconds(1)));
            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(1));
            Assert.NotNull(_Browser.WaitUntilElementExist("//p", TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void SendKeysOfLongTextArrivesWhole()
        {
            // The text is "word0 " through "word29 ", 30 words ending in a space, and must read
            // back exactly from the textarea's value.
            var text = string.Concat(Enumerable.Range(0, 30).Select(i => "word" + i + " "));
            var box = _Browser.FindElement("//textarea[@id='t']");
            box.Click();
            // Typing goes through the focused element, so GetFocusedElement must return the
            // textarea that the click focused.
            _Browser.GetFocusedElement().SendKeys(text);
            Assert.Equal(text, box.GetAttribute("value"));
        }

        [Fact]
        public void TextReadsHiddenTextAndTextOnScreenDoesNot()
        {
            var p = _Browser.FindElement("//p[@id='p']");
            // Text includes the hidden span's " hidden"; TextOnScreen keeps only what is
            // displayed.
            Assert.Equal("seen hidden", p.Text);
            Assert.Equal("seen", p.TextOnScreen);
        }

        [Fact]
        public void NewTabOpenedAndClosedLeavesFirstTabCurrent()
        {
            var first = _Browser.CurrentTabId;
            var tab = _Browser.OpenNewTab();
            Assert.Equal(first, _Browser.CurrentTabId);
            _Browser.SwitchTabTo(tab);
            Assert.Equal(tab, _Browser.CurrentTabId);
            // After CloseTab the driver still points at the closed tab, so switching back to the
            // first tab comes before reading Title.
            _Browser.CloseTab();
            _Browser.SwitchTabTo(first);
            Assert.Equal("T", _Browser.Title);
        }

        [Fact]
        public void ScrollToBottomReachesBottom()
        {
            // The 5000px spacer keeps the freshly loaded page from starting at the bottom.
            Assert.False(_Browser.IsAtBottom);
            _Browser.ScrollToBottom();
            Assert.True(_Browser.IsAtBottom);
        }

        [Fact]
        public void SaveScreenshotAsPNGWritesPng()
        {
            _Browser.SaveScreenshotAsPNG("shot.png");
            // Compares the first four bytes of the file with the PNG signature: 0x89 followed by
            // "PNG".
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes("shot.png").Take(4).ToArray());
        }
    }
}
