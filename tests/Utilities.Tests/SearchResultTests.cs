/*
 * Drives WWWSearchPostResult, which reads post search results from whatever page the shared
 * browser has open. One instance is built per test-class instance over that browser, and each test
 * navigates before using it. The tests cover sorting by most recent, reading time, post and author
 * links, loading batches while HasMoreResults is true, and the behaviour on a page without
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Utilities.FacebookWebPage;
using Xunit;

namespace Utilities.Tests
{
    public class SearchResultTests : IClassFixture<BrowserFixture>
    {
        const string Fb = "https://www.facebook.com/";
        readonly Browser.Browser _Browser;
        readonly WWWSearchPostResult _Search;

        public SearchResultTests(BrowserFixture fixture)
        {
            _Browser = fixture.Browser;
            _Search = new WWWSearchPostResult(_Browser);
        }

        [Fact]
        public void MostRecentGivesNewestFirstWithPostLinkAndAuthor()
        {
            _Browser.GoTo(Fb + "search/posts/?q=word");
            // After sorting, results run newest first, and TimeUTC is compared exactly, down to
            // the minute.
            _Search.OrderSearchResultByMostRecent();
            var results = _Search.GetResultsOnPage();
            Assert.Equal(new[] { new DateTime(2020, 1, 3, 8, 30, 0), new DateTime(2020, 1, 2, 10, 0, 0), new DateTime(2020, 1, 1) },
                results.Select(r => r.TimeUTC));
            Assert.Equal(new[] { Fb + "cafe/posts/2", Fb + "alice/posts/1", Fb + "bob/posts/3" }, results.Select(r => r.UrlOfPost));
            Assert.Equal(new[] { "Corner Cafe", "Alice", "Bob" }, results.Select(r => r.AuthorName));
            Assert.Equal(new[] { Fb + "cafe", Fb + "alice", Fb + "bob" }, results.Select(r => r.AuthorUrl));
        }

        [Fact]
        public void ScrollingLoadsEveryBatchUntilNoMore()
        {
            _Browser.GoTo(Fb + "search/posts/?q=word");
            var counts = new List<int>();
            // The cap of ten guards against HasMoreResults never turning false. The sleep gives
            // each batch time to render, and two loads are expected, giving 5 and then 7 results.
            while (_Search.HasMoreResults && counts.Count < 10)
            {
                _Search.LoadMoreResults();
                Thread.Sleep(500);
                counts.Add(_Search.GetResultsOnPage().Length);
            }
            Assert.Equal(new[] { 5, 7 }, counts);
            // The default order differs from the most-recent order in the test above.
            Assert.Equal(new[] { "Alice", "Corner Cafe", "Bob", "carol", "dan", "erin", "frank" },
                _Search.GetResultsOnPage().Select(r => r.AuthorName));
            Assert.False(_Search.HasMoreResults);
        }

        [Fact]
        public void PageWithoutResultsHasNoMostRecentNorResults()
        {
            _Browser.GoTo(Fb);
            // Off a results page, the sort throws a plain Exception with this exact message, and
            // GetResultsOnPage returns an empty array rather than null.
            Assert.Equal("cant find Most Recent button", Assert.Throws<Exception>(() => _Search.OrderSearchResultByMostRecent()).Message);
            Assert.Empty(_Search.GetResultsOnPage());
        }
    }
}
