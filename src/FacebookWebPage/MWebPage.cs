/*
 * Collects the posts on the current mobile-layout page. It tries three XPath selectors in turn and
 * wraps each match in an MPost. If a lookup throws, it waits one second and retries, up to ten
 * times.
 */
using System;
using System.Linq;

namespace Utilities.FacebookWebPage
{
	public class MWebPage : WebPage
	{
		public MWebPage(Utilities.Browser.Browser browser) : base(browser)
		{
		}

		public override Post[] GetPostsOnPage()
		{
			for (int i = 0; i < 10; i++)
			{
				try
				{
					var divs = _Browser.FindElements("//div[@id='m_group_stories_container']//article", null);
					if (divs == null || divs.Length == 0)
					{
						divs = _Browser.FindElements("//div[@id='pages_msite_body_contents']//article", null);
					}


					if (divs == null || divs.Length == 0)
					{
						divs = _Browser.FindElements("//div[@id='m_story_permalink_view']", null);
					}
					

					// When every lookup leaves divs null, the method returns null. An empty array
					// comes back as an empty array.
					var posts = divs?.Select((div) =>
					{
						return new MPost(_Browser, div);
					}).ToArray();
					return posts;
				}
				catch
				{
					System.Threading.Thread.Sleep(1000);
					continue;
				}
			}
			throw new Exception("failed to load page");
		}
	}
}
