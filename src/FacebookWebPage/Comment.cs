/*
 * Defines the abstract comment model for the FacebookWebPage classes. Subclasses supply the
 * author, text, time, reply loading and reply posting. HasReply is derived from HasMoreReply and
 * from the replies found on the page. MCommentOrReplyHelper reads the shared fields of a comment
 * or reply from its container element through data-sigil and data-uniqueid attributes.
 */
using System;
using Utilities.Browser;

namespace Utilities.FacebookWebPage
{
    public abstract class Comment
    {
        public abstract string AuthorProfileUrl { get; }
        public abstract string AuthorName { get; }
        public abstract string Message { get; }
        public abstract string TimeText { get; }

        public abstract void LoadMoreReply();
        public abstract bool HasMoreReply { get; }
        /// <summary>
        /// True without querying replies when more can be loaded. Otherwise it is true only when
        /// GetRepliesOnPage returns a non-empty array, with null counted as none.
        /// </summary>
        public bool HasReply
        {
            get
            {
                if (HasMoreReply)
                    return true;
                var replies = GetRepliesOnPage();
                return replies != null && replies.Length > 0;
            }
        }
        public abstract Reply[] GetRepliesOnPage();

        public abstract Reply PostReply(string reply);

        protected Utilities.Browser.Browser _Browser { get; private set; }
        protected BrowserElement _ContainerDiv { get; private set; }
        public Post OwnerPost { get; private set; }

        /// <summary>
        /// Only stores the browser, container element and owning post for subclasses; no element is
        /// read here.
        /// </summary>
        public Comment(Browser.Browser browser, BrowserElement containerDiv, Post ownerPost)
        {
            _Browser = browser;
            _ContainerDiv = containerDiv;
            OwnerPost = ownerPost;
        }
    }

    internal static class MCommentOrReplyHelper
    {
        public static string GetId(BrowserElement container)
        {
            return container.GetAttribute("data-uniqueid");
        }
        public static void LoadAuthor(BrowserElement container, out string authorProfileUrl, out string authorName)
        {
            //author in first line with profile link
            var firstLine = container.FindElement(".//div[@data-sigil='comment-body']/..//a");
            if (firstLine == null)
                throw new Exception("cant find anchor of comment author");
            authorProfileUrl = firstLine.GetAttribute("href");
            authorName = firstLine.TextOnScreen.Trim();
        }
        public static string GetTimeText(BrowserElement container)
        {
            // Expects the actions block to contain an abbr and returns its trimmed visible text.
            return container.FindElement(".//div[@data-sigil='ufi-inline-comment-actions']//abbr")
                            .TextOnScreen.Trim();
        }
        public static string GetMessage(BrowserElement container)
        {
            return container.FindElement(".//div[@data-sigil='comment-body']").TextOnScreen.Trim();
        }
    }


}
