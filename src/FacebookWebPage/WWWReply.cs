/*
 * Wraps one reply in the layout used by WWWComment and reads its URL, author, time and message
 * through WWWCommentOrReplyHelper on first access, caching each value. Url is the identity that
 * WWWComment.PostReply compares to find the newly posted reply.
 */
using System;
using Utilities.Browser;
using Utilities.Facebook;

namespace Utilities.FacebookWebPage
{
	public class WWWReply : Reply
	{
		private string _Url;
		private string _AuthorProfileUrl;
		private string _AuthorName;
		private DateTime? _Time;
		private string _Message;

		public WWWReply(Browser.Browser browser, BrowserElement containerDiv, Comment ownerComment)
			: base(browser, containerDiv, ownerComment)
		{
		}

		public string Url
		{
			get
			{
				if (_Url == null)
				{
					_Url = WWWCommentOrReplyHelper.GetUrl(_ContainerDiv);
				}
				return _Url;
			}
		}

		private void LoadAuthor()
		{
			// One call fills both author fields, name first, so either getter also caches the
			// other.
			WWWCommentOrReplyHelper.LoadAuthor(_ContainerDiv, out _AuthorName, out _AuthorProfileUrl);
		}

		public override string AuthorProfileUrl
		{
			get
			{
				if (_AuthorProfileUrl == null)
				{
					LoadAuthor();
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
					LoadAuthor();
				}
				return _AuthorName;
			}
		}

		public override string TimeText
		{
			get
			{
				// The unspecified-kind UTC value is treated as UTC by ToLocalTime, then formatted
				// as year-month-day with 24-hour time.
				var time = TimeUTC.ToLocalTime();
				return time.ToString("yyyy-MM-dd HH:mm:ss");
			}
		}

		public DateTime TimeUTC
		{
			get
			{
				if (_Time == null)
				{
					// Parsed from the timestamp's data-utime attribute and cached; a missing
					// timestamp throws on every read until it appears.
					_Time = WWWCommentOrReplyHelper.GetTimeUTC(_ContainerDiv);
				}
				return _Time.Value;
			}
		}

		public override string Message
		{
			get
			{
				if (_Message == null)
				{
					_Message = WWWCommentOrReplyHelper.GetMessage(_ContainerDiv);
				}
				return _Message;
			}
		}

	}
}
