/*
 * Runs the WWW* page classes against the group pages that BrowserFixture's local server answers
 * for the facebook.com addresses, using the shared browser. The constructor reloads group 100
 * before each test, so comments posted, replies added or items deleted by one test are gone for
 * the next. The helpers read the first post and its comments afresh on each call. A test can
 * therefore look at the page again after an action has changed it.
 */
using System;
using System.Linq;
using Utilities.FacebookWebPage;
using Xunit;

namespace Utilities.Tests
{
    public class DesktopLayoutTests : IClassFixture<BrowserFixture>
    {
        const string Group = "https://www.facebook.com/groups/100/";
        readonly Browser.Browser _Browser;

        public DesktopLayoutTests(BrowserFixture fixture)
        {
            _Browser = fixture.Browser;
            _Browser.GoTo(Group);
        }

        /// <summary>
        /// Post always takes the first post on the current page.
        /// </summary>
        WWWPost Post() => (WWWPost)new WWWWebPage(_Browser).GetPostsOnPage()[0];
        /// <summary>
        /// Comments reads from the given post, or from a fresh read of the first post when none is
        /// given.
        /// </summary>
        WWWComment[] Comments(Post post = null) => (post ?? Post()).GetCommentsOnPage().Cast<WWWComment>().ToArray();
        /// <summary>
        /// Box gives the on-screen text of the element with id box; the tests use it to see what
        /// the comment input holds.
        /// </summary>
        string Box() => _Browser.FindElement("//div[@id='box']").TextOnScreen;
        /// <summary>
        /// At(h) is h hours after the base instant that TimeUTC values are compared to; for
        /// example, At(11) is 12:46:40 the same day.
        /// </summary>
        static DateTime At(int hours) => new DateTime(2001, 9, 9, 1, 46, 40).AddHours(hours);

        [Fact]
        public void GetPostsOnPageReadsEachPost()
        {
            var posts = new WWWWebPage(_Browser).GetPostsOnPage().Cast<WWWPost>().ToArray();
            Assert.Equal(3, posts.Length);
            Assert.Equal(Group + "permalink/201/", posts[0].Url);
            Assert.Equal("201", posts[0].Id);
            Assert.Equal(At(0), posts[0].TimeUTC);
            // TimeText is the local time in "yyyy-MM-dd HH:mm:ss", so the expected text comes from
            // converting the UTC base instant to local time.
            Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), posts[0].TimeText);
            Assert.Equal("Hello group, and welcome", posts[0].Message);
            Assert.Equal(("Alice", "https://www.facebook.com/alice"), (posts[0].AuthorName, posts[0].AuthorProfileUrl));
            Assert.Equal(("Some Page", "https://www.facebook.com/somepage"), (posts[1].AuthorName, posts[1].AuthorProfileUrl));
            // An author with no profile link gives an empty string for AuthorProfileUrl, not null.
            Assert.Equal(("Carl", ""), (posts[2].AuthorName, posts[2].AuthorProfileUrl));
        }

        [Fact]
        public void GetCommentsAndRepliesInUFI2Layout()
        {
            var comments = Comments();
            Assert.Equal(2, comments.Length);
            var c = comments[0];
            // A comment's Url is the group URL plus "?comment_id=", and its Id is the number after
            // that.
            Assert.Equal((Group + "?comment_id=301", "301"), (c.Url, c.Id));
            Assert.Equal(("Bob", "https://www.facebook.com/bob"), (c.AuthorName, c.AuthorProfileUrl));
            Assert.Equal((At(1), "First comment"), (c.TimeUTC, c.Message));
            Assert.Equal("Long text and the rest", comments[1].Message);
            var r = (WWWReply)Assert.Single(c.GetRepliesOnPage());
            Assert.Equal(Group + "?comment_id=311", r.Url);
            Assert.Equal(("Carol", "https://www.facebook.com/carol"), (r.AuthorName, r.AuthorProfileUrl));
            Assert.Equal((At(11), "A reply"), (r.TimeUTC, r.Message));
        }

        [Fact]
        public void GetCommentsAndRepliesInUFIListLayout()
        {
            // Group 200 uses the UFI list layout; the same reader classes must give the same kind
            // of result there.
            _Browser.GoTo("https://www.facebook.com/groups/200/");
            var comments = Comments();
            Assert.Equal(new[] { "401", "402" }, comments.Select(c => c.Id));
            Assert.Equal(("Bob", At(1), "Old comment"), (comments[0].AuthorName, comments[0].TimeUTC, comments[0].Message));
            var r = (WWWReply)Assert.Single(comments[0].GetRepliesOnPage());
            Assert.Equal(("https://www.facebook.com/groups/200/?comment_id=411", "Carol", At(11), "Old reply"), (r.Url, r.AuthorName, r.TimeUTC, r.Message));
            Assert.Empty(comments[1].GetRepliesOnPage());
        }

        [Fact]
        public void LoadMoreCommentGoesToPermalinkThenLoadsOlder()
        {
            var post = Post();
            Assert.True(post.HasMoreComment);
            // The first LoadMoreComment navigates to the comment's own URL instead of loading in
            // place. The post is then read again from the new page.
            post.LoadMoreComment();
            Assert.Equal(Group + "?comment_id=301", _Browser.Url);
            post = Post();
            Assert.Equal(2, Comments(post).Length);
            post.LoadMoreComment();
            // The second call brings in the older comment 300 ahead of 301 and 302, and after that
            // HasMoreComment is false.
            Assert.Equal(new[] { "300", "301", "302" }, Comments(post).Select(c => c.Id));
            Assert.False(post.HasMoreComment);
        }

        [Fact]
        public void LoadMoreReplyAddsOlderReply()
        {
            var comments = Comments();
            Assert.False(comments[1].HasMoreReply);
            Assert.True(comments[0].HasMoreReply);
            comments[0].LoadMoreReply();
            // Reply ids are taken from the part of each Url after "="; the loaded older reply 310
            // comes before 311.
            Assert.Equal(new[] { "310", "311" }, comments[0].GetRepliesOnPage().Select(r => ((WWWReply)r).Url.Split('=')[1]));
            Assert.False(comments[0].HasMoreReply);
        }

        [Fact]
        public void PostCommentIsPostedByAdmin()
        {
            // PostComment returns the new comment, which the page marks as posted by the admin
            // with id 901. A third comment now appears, and the input box is emptied.
            var c = (WWWComment)Post().PostComment("Nice post");
            Assert.True(c.IsPostedByAdmin());
            Assert.Equal(("901", "Nice post"), (c.Id, c.Message));
            Assert.Equal(3, Comments().Length);
            Assert.Equal("", Box());
        }

        [Fact]
        public void PostReplyWithAndWithoutReplyList()
        {
            var comments = Comments();
            // Comment 0 already has a reply list and comment 1 has none. PostReply must handle
            // both, and the reply it returns must match the last reply found on a fresh read.
            foreach (var i in new[] { 0, 1 })
            {
                var r = (WWWReply)comments[i].PostReply("Thanks " + i);
                Assert.Equal(("Thanks " + i, "Admin"), (r.Message, r.AuthorName));
                Assert.Equal(r.Url, ((WWWReply)Comments()[i].GetRepliesOnPage().Last()).Url);
            }
        }

        [Fact]
        public void DeleteRemovesComment()
        {
            // Deleting the second comment leaves only 301.
            Comments()[1].Delete();
            Assert.Equal("301", Assert.Single(Comments()).Id);
        }

        [Fact]
        public void SendPrivateMessageEndsWithDialogClosed()
        {
            var comments = Comments();
            Assert.False(comments[1].CanSendPrivateMessage);
            Assert.True(comments[0].CanSendPrivateMessage);
            comments[0].SendPrivateMessage("Hi");
            // After sending, no form or role=button anchor is left on the page, meaning the
            // message dialog has closed.
            Assert.False(_Browser.ContainsElement("//form"));
            Assert.False(_Browser.ContainsElement("//a[@role='button']"));
        }

        [Fact]
        public void ClickTimestampAnchorGoesToCommentUrl()
        {
            var c = Comments()[1];
            var url = c.Url;
            c.ClickTimestampAnchor();
            Assert.Equal(url, _Browser.Url);
        }

        [Fact]
        public void TagMemberOffersExactNamesAndClearCommentInputEmptiesBox()
        {
            var post = Post();
            string[] offered = null;
            // The chooser receives the offered names, two entries that are both "Ann", and picks
            // index 1; the box then shows the chosen mention as "Ann ". When the chooser returns
            // null, the typed "@Ann " stays and the suggestion list must be closed.
            post.TagMember("Ann", names => { offered = names; return 1; });
            Assert.Equal(new[] { "Ann", "Ann" }, offered);
            Assert.Equal("Ann ", Box());
            post.ClearCommentInput();
            Assert.Equal("", Box());
            post.TagMember("Ann", names => null);
            Assert.Equal("@Ann ", Box());
            Assert.False(_Browser.ContainsElement("//ul[@data-testid]"));
        }

        [Fact]
        public void ScrollToBottomReachesBottom()
        {
            Assert.False(_Browser.IsAtBottom);
            // The group page starts above the bottom; ScrollToBottom must end with IsAtBottom
            // true.
            new WWWWebPage(_Browser).ScrollToBottom(1);
            Assert.True(_Browser.IsAtBottom);
        }
    }
}
