/*
 * Exercises the basic-view scraping helpers through one Browser from BrowserFixture. Every test in
 * the class drives that same browser, so login state and the current page carry over from one test
 * to the next. Login is checked once for a fresh sign-in and once for a quick return when a
 * session is already open. Page.LoadPosts, Post.LoadComments and comment LoadReplies are called
 * repeatedly, and each call returns the next batch, with null marking the end. The last test lists
 * inbox threads, scrolls the list, selects a thread and sends a message.
 */
using System;
using System.Linq;
using OpenQA.Selenium;
using Utilities.Facebook;
using Utilities.Facebook.PageInbox;
using Xunit;

namespace Utilities.Tests
{
    public class FacebookBasicViewTests : IClassFixture<BrowserFixture>
    {
        const string Basic = "https://mbasic.facebook.com/";
        /// <summary>
        /// Owned by the fixture and shared by the whole class, so it is not disposed here.
        /// </summary>
        readonly Browser.Browser _Browser;

        public FacebookBasicViewTests(BrowserFixture fixture)
        {
            _Browser = fixture.Browser;
        }

        /// <summary>
        /// Flattens a comment or reply into the order the expected arrays use: id, author name,
        /// author url, message, time text.
        /// </summary>
        static string[] Fields(CommentOrReply c) => new[] { c.Id, c.AuthorName, c.AuthorUrl, c.Message, c.TimeString };

        [Fact]
        public void LoginStartsSessionThenReturnsAtOnceWhenOpen()
        {
            // The callback turns any error text that Login reports into an exception, so the test
            // fails showing that text. After sign-in the profile icon must be present and the
            // email field gone.
            LoginHelper.Login(_Browser, "user@example.com", "secret", s => throw new Exception(s));
            Assert.True(_Browser.ContainsElement("//div[@data-click='profile_icon']"));
            Assert.False(_Browser.ContainsElement("//input[@id='email']"));

            _Browser.GoTo(Basic + "testpage");
            // With the session already open, a second Login must finish in under four seconds, so
            // it cannot repeat the sign-in steps.
            var started = DateTime.UtcNow;
            LoginHelper.Login(_Browser, "user@example.com", "secret", s => throw new Exception(s));
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(4));
            Assert.True(_Browser.ContainsElement("//div[@data-click='profile_icon']"));
        }

        [Fact]
        public void PageLoadsNameAndThreePagesOfPosts()
        {
            var page = new Page("https://www.facebook.com/TestPage");
            page.Load(_Browser);
            Assert.Equal("Test Page", page.Name);
            // Each string holds the ids expected from one LoadPosts call: the first call gives 101
            // and 102, the second 103 and the third 104. Each post is loaded inside the Select,
            // and its Url is checked only after that Load.
            foreach (var ids in new[] { "101 102", "103", "104" })
                Assert.Equal(ids.Split(' '), page.LoadPosts(_Browser).Select(p =>
                {
                    p.Load(_Browser);
                    Assert.Equal(Basic + "testpage/posts/" + p.Id, p.Url);
                    return p.Id;
                }));
        }

        [Fact]
        public void PostLoadsFieldsAndTwoPagesOfComments()
        {
            var post = new Post("https://www.facebook.com/testpage/posts/101");
            post.Load(_Browser);
            // Post fields are compared in the same order that Fields uses for comments.
            Assert.Equal(new[] { "101", "Test Page", Basic + "testpage", "Welcome to our page!", "Yesterday at 10:00 AM" },
                new[] { post.Id, post.AuthorName, post.AuthorUrl, post.Message, post.TimeString });
            var comments = post.LoadComments(_Browser);
            // Only the first comment of the two-comment first batch is loaded and checked.
            comments[0].Load();
            Assert.Equal(new[] { "c1", "Ann Lee", Basic + "ann.lee", "Great news!", "2 hrs" }, Fields(comments[0]));
            Assert.Equal(2, comments.Length);
            // The second call returns just the single older comment, and the third returns null.
            var older = post.LoadComments(_Browser).Single();
            older.Load();
            Assert.Equal(new[] { "c3", "Cy Dunn", Basic + "cy.dunn", "First!", "Yesterday at 11:00 AM" }, Fields(older));
            Assert.Null(post.LoadComments(_Browser));
        }

        [Fact]
        public void CommentLoadsRepliesInTwoBatchesFromAnotherTab()
        {
            var post = new Post(Basic + "testpage/posts/101");
            post.Load(_Browser);
            var comments = post.LoadComments(_Browser);
            var tab = _Browser.CurrentTabId;
            // LoadReplies returns null both for a comment that has not been loaded and for a
            // loaded comment that has no replies.
            Assert.Null(comments[0].LoadReplies(_Browser));
            comments[0].Load();
            comments[1].Load();
            Assert.Null(comments[1].LoadReplies(_Browser));

            // A loaded comment with replies gives r1 and r2, then r3 alone, then null.
            var replies = comments[0].LoadReplies(_Browser);
            Assert.Equal(new[] { "r1", "Test Page", Basic + "testpage", "Thank you, Ann!", "1 hr" }, Fields(replies[0]));
            Assert.Equal(new[] { "r1", "r2" }, replies.Select(r => r.Id));
            Assert.Equal("r3", comments[0].LoadReplies(_Browser).Single().Id);
            Assert.Null(comments[0].LoadReplies(_Browser));

            // Fetching replies must leave the active tab, the URL and the number of windows
            // unchanged. IWrapsDriver reaches the underlying WebDriver so its window handles can
            // be counted.
            Assert.Equal(tab, _Browser.CurrentTabId);
            Assert.Equal(Basic + "testpage/posts/101", _Browser.Url);
            Assert.Single(((IWrapsDriver)_Browser.FindElement("//body").WebElement).WrappedDriver.WindowHandles);
        }

        [Fact]
        public void InboxListsThreadsScrollsAndSends()
        {
            var inbox = new Inbox(Basic + "testpage");
            inbox.Open(_Browser);
            var threads = inbox.GetThreadsOnBrowser(_Browser);
            // Threads come back in list order, with timestamps falling from newest to oldest.
            Assert.Equal(new[] { "Ann Lee", "Bob Ray", "Maximilian Featherstone-Haugh", "Cy Dunn", "Dee Fox", "Flo Hart", "Gus Ide" },
                threads.Select(t => t.UserName));
            Assert.Equal(new[] { 1600000000f, 1599000000f, 1598000000f, 1597000000f, 1596000000f, 1595000000f, 1594000000f },
                threads.Select(t => t.Timestamp));

            // At first only the top threads are in view. ScrollDownThreadList moves the list so
            // the first thread leaves the viewport and the fifth enters it.
            Assert.True(_Browser.IsElementInViewPort(threads[0].Header));
            Assert.False(_Browser.IsElementInViewPort(threads[4].Header));
            inbox.ScrollDownThreadList(_Browser);
            Assert.False(_Browser.IsElementInViewPort(threads[0].Header));
            Assert.True(_Browser.IsElementInViewPort(threads[4].Header));

            // The fifth thread's Id matches the selected_item_id in the current URL.
            Assert.Equal("1005", threads[4].Id);
            Assert.EndsWith("/testpage/inbox?selected_item_id=1005", _Browser.Url);
            // The profile URL stays on the www host rather than the basic host.
            Assert.Equal("https://www.facebook.com/bob.ray", threads[1].UserProfileUrl);

            // Send clears the input box and the message appears. Switching to another thread hides
            // it, and switching back shows it again, so the message belongs to thread 1005.
            threads[4].Send(_Browser, "Thanks!");
            Assert.Equal("", inbox.GetInputTextArea(_Browser).GetAttribute("value"));
            Assert.True(_Browser.ContainsElement("//*[text()='Thanks!']"));
            threads[1].Header.Click();
            Assert.False(_Browser.ContainsElement("//*[text()='Thanks!']"));
            threads[4].Header.Click();
            Assert.True(_Browser.ContainsElement("//*[text()='Thanks!']"));
        }
    }
}
