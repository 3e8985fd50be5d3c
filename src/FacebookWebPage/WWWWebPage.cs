/*
 * Finds the posts on the desktop-layout page and wraps each container div in a WWWPost. If a
 * lookup throws, it waits one second and retries, up to ten times.
 */
using System;
using System.Linq;

namespace Utilities.FacebookWebPage
{
	public class WWWWebPage : WebPage
	{
		public WWWWebPage(Browser.Browser browser) : base(browser)
		{

		}

		public override Post[] GetPostsOnPage()
		{
			for (int i = 0; i < 10; i++)
			{
				try
				{
					var divContainer = _Browser.FindElement("//div[@id='pagelet_group_mall']", null);
					var divs = divContainer?.FindElements(".//div", "userContentWrapper");

					// Only a null result falls back to searching the whole document. An empty
					// array goes on to the mall_post_ search, which tries five times, one second
					// apart.
					if (divs == null)
					{
						divs = _Browser.FindElements("//div", "userContentWrapper");
					}
					
					if(divs == null || divs.Length == 0)
					{
						for (int j = 0; j < 5; j++)
						{
							divs = _Browser.FindElements("//div[starts-with(@id, 'mall_post_')]", null);
							if(divs != null && divs.Length > 0)
							{
								break;
							}
							System.Threading.Thread.Sleep(1000);
						}
					}

					var posts = divs?.Select((div) =>
					{
						return new WWWPost(_Browser, div);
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
