/*
 * A reply to a comment. It is parsed through the base LoadCore as soon as it is constructed and
 * linked to its parent Comment.
 */
using Utilities.Browser;

namespace Utilities.Facebook
{
    public class Reply:CommentOrReply
    {
        public Reply(BrowserElement div,Comment parentComment) :base (div)
        {
            LoadCore();
            ParentComment = parentComment;
        }
        public Comment ParentComment { get; private set; }
    }

}
