/*
 * Abstract base for one post. It holds the browser and the post's container element for subclasses
 * to query, and declares the post's text, time, author, URL and comment members. HasComment asks
 * HasMoreComment first and reads the comments only when there is nothing more to load.
 */
namespace Utilities.FacebookWebPage
{
	public abstract class Post
	{
		protected Browser.Browser _Browser { get; private set; }
		protected Browser.BrowserElement _ContainerDiv { get; private set; }

		internal Post(Browser.Browser browser, Browser.BrowserElement div)
		{
			this._Browser = browser;
			this._ContainerDiv = div;
		}
		public bool HasComment
		{
			get
			{
				if (HasMoreComment)
				{
					return true;
				}

				var comments = GetCommentsOnPage();
				return comments != null && comments.Length > 0;
			}
		}
		public abstract Comment[] GetCommentsOnPage();

		public abstract void LoadMoreComment();

		public abstract bool HasMoreComment { get; }

		public string Id { get { return Facebook.UrlHelper.GetIdOfPostFromUrl(Url); } }
		public abstract string Url { get; }
		public abstract string TimeText { get; }
		public abstract string Message { get; }

		public abstract Comment PostComment(string comment);

		public abstract string AuthorProfileUrl { get; }
		public abstract string AuthorName { get; }

	}
}
