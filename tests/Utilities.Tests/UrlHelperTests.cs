/*
 * Checks how UrlHelper classifies absolute www URLs and pulls ids out of them. Each kind of URL
 * has an IsUrlOf predicate and a GetIdOf extractor. Extractors throw on URLs of another kind,
 * while predicates return false. A relative string makes IsUrlOfOnePost throw UriFormatException,
 * but IsUrlOfUserProfile returns false for "not a url". The view converters swap the host and
 * lower-case the path.
 */
using System;
using Utilities.Facebook;
using Xunit;

namespace Utilities.Tests
{
    public class UrlHelperTests
    {
        const string FB = "https://www.facebook.com";

        /// <summary>
        /// The id comes from the permalink segment, from the id query value in the group view, from
        /// id rather than story_fbid in permalink.php, or from the segment after posts, ignoring
        /// any query.
        /// </summary>
        [Theory]
        [InlineData("/groups/123/permalink/456/", "456")]
        [InlineData("/groups/123/?view=permalink&id=789", "789")]
        [InlineData("/permalink.php?story_fbid=1&id=2", "2")]
        [InlineData("/mypage/posts/123?x=1", "123")]
        public void PostUrlFormsGiveTheirId(string path, string id)
        {
            Assert.True(UrlHelper.IsUrlOfOnePost(FB + path));
            Assert.Equal(id, UrlHelper.GetIdOfPostFromUrl(FB + path));
            Assert.False(UrlHelper.IsUrlOfOnePage(FB + path));
        }

        [Fact]
        public void NonPostUrlsAreToldApart()
        {
            // A permalink path with no id after it is not a post.
            Assert.False(UrlHelper.IsUrlOfOnePost(FB + "/groups/123/permalink/"));
            Assert.Throws<Exception>(() => UrlHelper.GetIdOfPostFromUrl(FB + "/mypage"));
            Assert.Throws<UriFormatException>(() => UrlHelper.IsUrlOfOnePost("mypage/posts/1"));
            Assert.True(UrlHelper.IsUrlOfOnePhoto(FB + "/mypage/photos/a.1/2/"));
            Assert.True(UrlHelper.IsUrlOfOneVideo(FB + "/mypage/videos/3/"));
            Assert.False(UrlHelper.IsUrlOfOneVideo(FB + "/mypage/photos/3/"));
            Assert.True(UrlHelper.IsUrlOfSearchResult(FB + "/search/posts/?q=a"));
            // Only the host changes and the path is lower-cased: /MyPage becomes /mypage.
            Assert.Equal("https://mbasic.facebook.com/mypage", UrlHelper.GetUrlOfBasicView("https://www.facebook.com/MyPage"));
            Assert.Equal("https://m.facebook.com/mypage", UrlHelper.GetUrlOfMView("https://www.facebook.com/MyPage"));
        }

        [Fact]
        public void PageAndGroupUrls()
        {
            // An optional leading pg segment is skipped, and any segments after the page name are
            // ignored.
            Assert.Equal("mypage", UrlHelper.GetIdOfPageFromUrl(FB + "/mypage/about"));
            Assert.Equal("mypage", UrlHelper.GetIdOfPageFromUrl(FB + "/pg/mypage/about"));
            // The bare pg path and the site root are not pages.
            Assert.False(UrlHelper.IsUrlOfOnePage(FB + "/pg"));
            Assert.False(UrlHelper.IsUrlOfOnePage(FB + "/"));
            Assert.Throws<Exception>(() => UrlHelper.GetIdOfPageFromUrl(FB + "/groups/123/"));
            Assert.Throws<Exception>(() => UrlHelper.GetIdOfPageFromUrl(FB + "/search/top/?q=a"));
            Assert.True(UrlHelper.IsUrlOfOneGroup(FB + "/groups/123/"));
            Assert.False(UrlHelper.IsUrlOfOneGroup(FB + "/groups/"));
            Assert.Equal("123", UrlHelper.GetIdOfGroupFromUrl(FB + "/groups/123/"));
        }

        [Fact]
        public void ProfileAndCommentUrls()
        {
            // The numeric id is read from the id query value wherever it appears, and a vanity
            // name from the first path segment. If profile.php has no id, FormatException is
            // thrown.
            Assert.Equal("42", UrlHelper.GetIdOfUserFromProfileUrl(FB + "/profile.php?x=1&id=42"));
            Assert.Equal("john.doe", UrlHelper.GetIdOfUserFromProfileUrl(FB + "/john.doe/"));
            Assert.Throws<FormatException>(() => UrlHelper.GetIdOfUserFromProfileUrl(FB + "/profile.php?x=1"));
            Assert.False(UrlHelper.IsUrlOfUserProfile("not a url"));
            // The first comment_id is used and percent-decoded, so 12%3A3 becomes 12:3 and the
            // later 9 is ignored.
            Assert.Equal("12:3", UrlHelper.GetIdOfCommentFromUrl(FB + "/p/posts/1?comment_id=12%3A3&comment_id=9"));
            Assert.Throws<Exception>(() => UrlHelper.GetIdOfCommentFromUrl(FB + "/p/posts/1?reply_id=1"));
        }
    }
}
