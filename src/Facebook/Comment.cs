/*
 * Represents one comment of a Post, built from its element. Load calls the base LoadCore and
 * remembers the link to the first page of replies. Each LoadReplies call then opens that link in a
 * temporary tab, returns one page of Reply objects and stores the next link. Load must run first,
 * because only Load sets the first link; otherwise LoadReplies returns null.
 */
using System.Linq;
using Utilities.Browser;

namespace Utilities.Facebook
{
    public class Comment : CommentOrReply
    {
        internal Comment(BrowserElement div, Post parentPost) : base(div)
        {
            ParentPost = parentPost;
        }
        public Post ParentPost { get; private set; }

        public void Load()
        {
            LoadCore();
            _NextRepliesUrl = _Div.FindElement("./div/div[4]/div/div/a", null)?.GetAttribute("href");
        }

        #region XLoadReplies
        private string _NextRepliesUrl = null;

        public Reply[] LoadReplies(Browser.Browser browser)
        {
            // Returns null rather than an empty array when no replies page is left, so a caller
            // can loop until null.
            if (string.IsNullOrEmpty(_NextRepliesUrl))
                return null;

            var curTabId = browser.CurrentTabId;
            var tabId = browser.OpenNewTab();
            browser.SwitchTabTo(tabId);

            try
            {
                browser.GoTo(_NextRepliesUrl);
                _NextRepliesUrl = browser.FindElement("//div[starts-with(@id, 'comment_replies_more_1:')]/a", null)?.GetAttribute("href");
                // The first matched block is skipped, and every other block becomes a Reply linked
                // to this comment.
                return browser.FindElements("//div[@id='root']//h3/../..")
                    .Skip(1)
                    .Select(div => new Reply(div, this))
                    .ToArray();
            }
            finally
            {
                // Runs even when navigation or parsing throws, so the temporary tab is closed and
                // the tab that was active before the call is selected again.
                browser.CloseTab();
                browser.SwitchTabTo(curTabId);
            }
        }
        #endregion
    }
}
