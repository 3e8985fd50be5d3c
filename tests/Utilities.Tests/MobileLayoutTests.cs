/*
 * Checks the mobile-layout page model as it reads posts, comments and replies and posts new ones.
 * The Posts helper converts a www path to the m host with UrlHelper.GetUrlOfMView, navigates there
 * and builds a new MWebPage, so each test starts from a fresh page load on the shared browser.
 * Comments and replies are cast to MComment and MReply to reach Id and the author fields. Loading
 * older items changes what later GetCommentsOnPage and GetRepliesOnPage calls return, with the
 * older items placed first.
 */
using System.Linq;
using Utilities.FacebookWebPage;
using Xunit;

namespace Utilities.Tests
{
    public class MobileLayoutTests : IClassFixture<BrowserFixture>
    {
        const string M = "https://m.facebook.com/";
        readonly Browser.Browser _Browser;

        public MobileLayoutTests(BrowserFixture fixture)
        {
            _Browser = fixture.Browser;
        }

        Post[] Posts(string path)
        {
            // The www URL is mapped to the m host before navigating, matching the M-based URLs the
            // assertions expect.
            _Browser.GoTo(Facebook.UrlHelper.GetUrlOfMView("https://www.facebook.com/" + path));
            return new MWebPage(_Browser).GetPostsOnPage();
        }

        /// <summary>
        /// Reply ids in page order, for comparing against expected sequences.
        /// </summary>
        static string[] Ids(Comment c) => c.GetRepliesOnPage().Cast<MReply>().Select(r => r.Id).ToArray();

        [Fact]
        public void GetPostsOnPageReadsGroupPagePostAndSinglePost()
        {
            var posts = Posts("groups/111/");
            Assert.Equal(2, posts.Length);
            var p = posts[0];
            Assert.Equal((M + "groups/111/permalink/201/", "201", "Ann Lee", M + "ann", "2 hrs", "Hello group"),
                (p.Url, p.Id, p.AuthorName, p.AuthorProfileUrl, p.TimeText, p.Message));
            p = posts[1];
            // A post with no author link gives an empty AuthorProfileUrl, not null.
            Assert.Equal(("Guest", "", "Yesterday", "Hi all"), (p.AuthorName, p.AuthorProfileUrl, p.TimeText, p.Message));

            posts = Posts("mpage/");
            Assert.Equal(new[] { "301", "302" }, posts.Select(x => x.Id));
            Assert.Equal(("My Page", "New menu"), (posts[1].AuthorName, posts[1].Message));

            // A single-story page yields exactly one post, whose Url is the group permalink.
            p = Assert.Single(Posts("story/"));
            Assert.Equal((M + "groups/111/permalink/401/", "One post"), (p.Url, p.Message));
        }

        [Fact]
        public void PostReadsCommentsAndLoadsOlderOnes()
        {
            var posts = Posts("groups/111/");
            var p = posts[0];
            // Before older comments are loaded, the first one visible is c2.
            var c = (MComment)p.GetCommentsOnPage()[0];
            Assert.Equal(("c2", "Bob", M + "bob", "1 hr", "First"), (c.Id, c.AuthorName, c.AuthorProfileUrl, c.TimeText, c.Message));
            Assert.Equal(2, p.GetCommentsOnPage().Length);
            Assert.True(p.HasMoreComment);
            Assert.True(p.HasComment);

            // LoadMoreComment puts the older c1 before c2 and c3, after which HasMoreComment is
            // false.
            p.LoadMoreComment();
            var cs = p.GetCommentsOnPage().Cast<MComment>().ToArray();
            Assert.Equal(new[] { "c1", "c2", "c3" }, cs.Select(x => x.Id));
            Assert.Equal(("Dan", "Oldest"), (cs[0].AuthorName, cs[0].Message));
            Assert.Equal(("Cat", M + "cat", "50 mins", "Second"), (cs[2].AuthorName, cs[2].AuthorProfileUrl, cs[2].TimeText, cs[2].Message));
            Assert.False(p.HasMoreComment);
            Assert.True(p.HasComment);
            // The second post has no comments, so HasComment is false.
            Assert.False(posts[1].HasComment);
        }

        [Fact]
        public void CommentShowsCollapsedRepliesAndLoadsOlderOnes()
        {
            var cs = Posts("groups/111/")[0].GetCommentsOnPage();
            // All of the first comment's replies are already shown, so there is nothing more to
            // load.
            Assert.False(cs[0].HasMoreReply);
            var rs = cs[0].GetRepliesOnPage().Cast<MReply>().ToArray();
            Assert.Equal(new[] { "r21", "r22" }, rs.Select(r => r.Id));
            Assert.Equal(("Eve", M + "eve", "40 mins", "Yes"), (rs[0].AuthorName, rs[0].AuthorProfileUrl, rs[0].TimeText, rs[0].Message));
            Assert.Equal(("Bob", "First"), (cs[0].AuthorName, cs[0].Message));

            var c = cs[1];
            // At first only the newest reply, r32, is shown. LoadMoreReply then puts r31 before
            // it.
            Assert.Equal(new[] { "r32" }, Ids(c));
            Assert.True(c.HasMoreReply);
            c.LoadMoreReply();
            Assert.Equal(new[] { "r31", "r32" }, Ids(c));
            Assert.False(c.HasMoreReply);
            Assert.True(c.HasReply);
            var r = (MReply)c.GetRepliesOnPage()[0];
            Assert.Equal(("Hal", M + "hal", "45 mins", "Earlier"), (r.AuthorName, r.AuthorProfileUrl, r.TimeText, r.Message));
        }

        [Fact]
        public void PostCommentReturnsEachNewComment()
        {
            var p = Posts("groups/111/")[0];
            // Each PostComment call returns the comment it just posted, not an earlier one.
            var c1 = (MComment)p.PostComment("Nice post");
            var c2 = (MComment)p.PostComment("Thanks");
            Assert.Equal(("Nice post", "Thanks", "Me"), (c1.Message, c2.Message, c2.AuthorName));
            // Two existing comments plus two new ones give four distinct ids, so each new comment
            // gets its own id.
            Assert.Equal(4, p.GetCommentsOnPage().Cast<MComment>().Select(c => c.Id).Distinct().Count());
        }

        [Fact]
        public void PostReplyToCollapsedRepliesReturnsNewReply()
        {
            var c = Posts("groups/111/")[0].GetCommentsOnPage()[0];
            // A reply under the first comment, whose replies were all shown, comes back with its
            // own id and is placed after r21 and r22.
            var r = (MReply)c.PostReply("Agreed");
            Assert.Equal(("Agreed", "Me"), (r.Message, r.AuthorName));
            Assert.Equal(new[] { "r21", "r22", r.Id }, Ids(c));
        }
    }
}
