/*
 * Base page wrapper that holds the browser. ScrollToBottom scrolls at most five times, one second
 * apart, and stops once the browser is at the bottom.
 */
namespace Utilities.FacebookWebPage
{
	public abstract class WebPage
	{
		protected Browser.Browser _Browser { get; private set; }

		public abstract Post[] GetPostsOnPage();

		public WebPage(Browser.Browser browser)
		{
			_Browser = browser;
		}

		public void ScrollToBottom(int times)
		{
			for (int i = 0; i < 5; i++)
			{
				_Browser.ScrollToBottom();
				System.Threading.Thread.Sleep(1000);
				if (_Browser.IsAtBottom)
				{
					break;
				}
			}
		}
	}
}
