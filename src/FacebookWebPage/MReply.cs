/*
 * Wraps one reply element and reads its Id, author, time and message through MCommentOrReplyHelper
 * on first access, caching each value. The Id is what MComment.PostReply compares to tell a newly
 * posted reply from the ones present before.
 */
using Utilities.Browser;
using Utilities.Facebook;

namespace Utilities.FacebookWebPage
{
	public class MReply : Reply
	{
		private string _Id;
		private string _AuthorProfileUrl;
		private string _AuthorName;
		private string _TimeText;
		private string _Message;

		public MReply(Browser.Browser browser, BrowserElement containerDiv, Comment ownerComment)
			: base(browser, containerDiv, ownerComment)
		{
		}

		public string Id
		{
			get
			{
				if (_Id == null)
				{
					_Id = MCommentOrReplyHelper.GetId(_ContainerDiv);
				}
				return _Id;
			}
		}


		public override string AuthorProfileUrl
		{
			get
			{
				if (_AuthorProfileUrl == null)
				{
					// One helper call fills both author fields, so reading either getter also
					// caches the other.
					MCommentOrReplyHelper.LoadAuthor(_ContainerDiv, out _AuthorProfileUrl, out _AuthorName);
				}
				return _AuthorProfileUrl;
			}
		}

		public override string AuthorName
		{
			get
			{
				if (_AuthorName == null)
				{
					MCommentOrReplyHelper.LoadAuthor(_ContainerDiv, out _AuthorProfileUrl, out _AuthorName);
				}
				return _AuthorName;
			}
		}

		public override string TimeText
		{
			get
			{
				if (_TimeText == null)
				{
					_TimeText = MCommentOrReplyHelper.GetTimeText(_ContainerDiv);
				}
				return _TimeText;
			}
		}

		public override string Message
		{
			get
			{
				if (_Message == null)
				{
					_Message = MCommentOrReplyHelper.GetMessage(_ContainerDiv);
				}
				return _Message;
			}
		}
	}
}
