using Utilities.Browser;

namespace Utilities.Facebook
{
    /// <summary>
    /// A comment or reply block in the basic view: the element two levels above its h3.
    /// </summary>
    public abstract class CommentOrReply
    {
        protected BrowserElement _Div;

        protected CommentOrReply(BrowserElement div)
        {
            _Div = div;
        }

        /// <summary>
        /// Each field is null when its element is missing, as in Post.
        /// </summary>
        protected void LoadCore()
        {
            Id = _Div.GetAttribute("id");

            var anchor = _Div.FindElement(".//h3//a");
            AuthorName = anchor?.TextOnScreen.Trim();
            AuthorUrl = anchor?.GetAttribute("href");

            Message = _Div.FindElement(".//h3/following-sibling::div[1]")?.TextOnScreen.Trim();
            TimeString = _Div.FindElement(".//abbr")?.TextOnScreen.Trim();
        }

        public string Id { get; private set; }
        public string AuthorName { get; private set; }
        public string AuthorUrl { get; private set; }
        public string Message { get; private set; }
        public string TimeString { get; private set; }
    }
}
