/*
 * Scrapes one post from its mbasic view. Load navigates there, reads the id, author, message and
 * time from the permalink area, and sets the first comment page to that same URL. Each
 * LoadComments call then returns one page of Comment objects, follows the link of the
 * previous-comments block, and returns null once no link is left. The Read methods and
 * ReadCommentsOnScreen are virtual and can be overridden.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Utilities.Browser;

namespace Utilities.Facebook
{
    public class Post
    {
        public Post(string url)
        {
            Url = url;
        }
        public string Url { get; private set; }

        public void Load(Browser.Browser browser)
        {
            //load url
            var mBasicUrl = UrlHelper.GetUrlOfBasicView(Url);
            browser.GoTo(mBasicUrl);

            //parse postid,author name, author url, message, time string
            ReadPostId(browser);
            ReadAuthor(browser);
            ReadMessage(browser);
            ReadTime(browser);

            //first url of comment
            _NextCommentPageUrl = mBasicUrl;
        }

        #region XJsonHelper
        protected virtual void ReadPostId(Browser.Browser browser)
        {
            // The data-ft attribute holds JSON, and top_level_post_id is taken from it. Id is null
            // when the element is missing.
            var jsonElement = browser.FindElement("//div[@id='m_story_permalink_view']/div/div", null)?.GetAttribute("data-ft").Trim();

            if (jsonElement != null)
            {
                var json = JToken.Parse(jsonElement);
                Id = json.Value<string>("top_level_post_id");
            }
            else
                Id = null;
        }
        protected virtual void ReadAuthor(Browser.Browser browser)
        {
            // Name and URL come from the first link inside an h3 in a table. Both are null when no
            // link is found.
            var anchor = browser.FindElement("//div[@id='m_story_permalink_view']//table//h3//a");
            if (anchor == null)
            {
                AuthorName = AuthorUrl= null;
                return;
            }

            AuthorUrl = anchor.GetAttribute("href");
            AuthorName= anchor.TextOnScreen.Trim();
        }
        protected virtual void ReadMessage(Browser.Browser browser)
        {
            var fcontDiv = browser.FindElement("//div[@id='m_story_permalink_view']/div/div/div/div[2]", null);
            if (fcontDiv != null)
            {
                Message = fcontDiv.TextOnScreen.Trim();
            }
            else
            {
                Message= null;
            }
        }
        protected virtual void ReadTime(Browser.Browser browser)
        {
            // The time is kept as the displayed text, not parsed, and is null when no abbr exists.
            TimeString = browser.FindElement("//div[@id='m_story_permalink_view']//abbr", null)?.TextOnScreen.Trim();
        }
        #endregion 
        #region XLoadComments
        protected string _NextCommentPageUrl = null;

        public virtual Comment[] LoadComments(Browser.Browser browser)
        {
            if (string.IsNullOrEmpty(_NextCommentPageUrl))
                return null;

            // Skips navigation when the browser is already on the page, as on the first call right
            // after Load.
            if(browser.Url!= _NextCommentPageUrl)
                browser.GoTo(_NextCommentPageUrl);
            
            //read next comment url
            _NextCommentPageUrl = browser.FindElement("//div[starts-with(@id, 'see_prev_')]/a", null)?.GetAttribute("href");

            //read comment
            return ReadCommentsOnScreen(browser);
        }
        /// <summary>
        /// First takes the block three levels above each replies link, keeping only blocks that
        /// contain an h3.
        /// </summary>
        protected virtual Comment[] ReadCommentsOnScreen(Browser.Browser browser)
        {
            //read comment
            var commentDivs = browser.FindElements("//a[contains(@href, '/comment/replies/?')]")
                .Select(a=>a.FindElement("../../.."))
                .Where(div => div.FindElement(".//h3")!=null);
            var res = commentDivs
                .Select(div => new Comment(div, this)).ToArray();
            // The fallback uses the grandparent of every h3 under FindElement("//div", "cm"). It
            // yields an empty array rather than null when nothing matches.
            if (res.Length == 0)
                res = browser.FindElement("//div", "cm")?.FindElements(".//h3")?.Select(h3 => h3.FindElement("../..")).
                        Select(div => new Comment(div, this)).ToArray() ?? new Comment[0];
            
            return res;
        }
        #endregion

        public string Id { get; protected set; }
        public string AuthorName { get; protected set; }
        public string AuthorUrl { get; protected set; }
        public string Message { get; protected set; }
        public string TimeString { get; protected set; }
    }
}
