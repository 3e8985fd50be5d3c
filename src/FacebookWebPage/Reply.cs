/*
 * Abstract base for a reply: the constructor sets the browser, the reply's container element and
 * the owning comment once, and subclasses supply the author, time and message text.
 */
using OpenQA.Selenium;
using Utilities.Browser;
using Utilities.Facebook;

namespace Utilities.FacebookWebPage
{
	public abstract class Reply
	{
		public abstract string AuthorProfileUrl { get; }
		public abstract string AuthorName { get; }
		public abstract string TimeText { get; }
		public abstract string Message { get; }

		protected Browser.Browser _Browser { get; private set; }
		protected BrowserElement _ContainerDiv { get; private set; }
		public Comment OwnerComment { get; private set; }

		public Reply(Browser.Browser browser, BrowserElement containerDiv, Comment ownerComment)
		{
			_Browser = browser;
			_ContainerDiv = containerDiv;
			OwnerComment = ownerComment;
		}


	}
}
