using System.Linq;
using Utilities.Browser;

namespace Utilities.Facebook
{
    public class Page
    {
        private string _NextPageUrl = null;

        public Page(string url)
        {
            Url = url;
        }
        public string Name { get; private set; }
        public string Url { get; private set; }

        /// <summary>
        /// The page name is taken from the browser title of the basic view.
        /// </summary>
        public void Load(Browser.Browser browser)
        {
            var viewUrl = UrlHelper.GetUrlOfBasicView(Url);
            browser.GoTo(viewUrl);
            Name = browser.Title;

            //first post url
            _NextPageUrl = viewUrl;
        }

        #region Load Posts
        private bool _IsFirstReadPost = true;
        
        /// <summary>
        /// Two button labels are tried; when neither is present the next URL becomes null, which
        /// ends paging.
        /// </summary>
        private void ReadNextPageUrl(Browser.Browser browser)
        {
            //find the "see more post" button to get next url
            var a = browser.FindElement("//span[text()='See More Posts']", null)?.FindElement("..");
            if (a == null)
                a = browser.FindElement("//span[text()='See More Stories']", null)?.FindElement("..");

            _NextPageUrl = a?.GetAttribute("href");
        }
        /// <summary>
        /// Only article blocks with a "Full Story" link become posts; all others are dropped.
        /// </summary>
        private Post[] GetPostsOnBrowser(Browser.Browser browser)
        {
            //find all post on page to get url and make a post
            var post_divs = browser.FindElements("//div[@role='article']");
            return post_divs?.Select(div =>
            {
                //if is not a post 
                var url = div.FindElement(".//a[text()='Full Story']", null);
                if (url == null)
                    return null;
                return new Post(url.GetAttribute("href"));
            }).Where(p => p != null).ToArray();
        }
        /// <summary>
        /// The first call finds the browser already on the URL from Load and does not reload. The
        /// next-page link is captured before the posts on screen are returned.
        /// </summary>
        public Post[] LoadPosts(Browser.Browser browser)
        {
            //goto next post page
            if (!string.IsNullOrEmpty(_NextPageUrl) && browser.Url != _NextPageUrl)
                browser.GoTo(_NextPageUrl);
                        
            //next url of post in the page
            ReadNextPageUrl(browser);

            //return the result
            return GetPostsOnBrowser(browser);
        }
        #endregion
    }

}
