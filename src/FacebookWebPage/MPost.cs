/*
 * Represents one post container and reads its URL, message, time and author from the post's header
 * on first access, caching each value. PostComment records the Id of the last comment, types into
 * the composer textarea and presses Enter. It then polls GetCommentsOnPage until the last
 * comment's Id changes and returns that MComment. LoadMoreComment and HasMoreComment page in older
 * comments the same way MComment pages replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Utilities.Browser;
using Utilities.Facebook;

namespace Utilities.FacebookWebPage
{
	public class MPost : Post
	{
		private string _Url;
		private string _Message;
		private string _TimeText;
		private string _AuthorProfileUrl;
		private string _AuthorName;

		internal MPost(Browser.Browser browser, BrowserElement div)
			: base(browser, div)
		{
		}

		public override string Url
		{
			get
			{
				if (_Url == null)
				{
					// The URL is the href of the element wrapping the header's abbr. When it is
					// not found, the empty string is cached so the search is not repeated.
					var link = _ContainerDiv.FindElement($".//div", "story_body_container")?.FindElement($".//header//abbr/..");
					if (link == null)
					{
						_Url = "";
					}
					else
					{
						_Url = link.GetAttribute("href");
					}
				}
				return _Url;
			}
		}

		public override string Message
		{
			get
			{
				if (_Message == null)
				{
					var msg = _ContainerDiv.FindElement($".//div[@data-ad-preview='message']");
					_Message = msg.TextOnScreen.Trim();
				}
				return _Message;
			}
		}

		public override string TimeText
		{
			get
			{
				if (_TimeText == null)
				{
					// Falls back to "Unknown" so a missing header is cached rather than searched
					// on every read.
					_TimeText = _ContainerDiv.FindElement($".//div", "story_body_container")?.FindElement($".//header//abbr")?.TextOnScreen;
					if (_TimeText == null)
					{
						_TimeText = "Unknown";
					}
				}
				return _TimeText;
			}
		}

		/// <summary>
		/// Prefers the link inside the header's strong element for both name and href. Without a
		/// link, it uses the strong element's text and an empty URL. Both fields are filled
		/// together, so whichever getter runs first also fills the other.
		/// </summary>
		private void LoadAuthor()
		{
			var author = _ContainerDiv.FindElement($".//div", "story_body_container")?.FindElement($".//header//h3//strong");
			var link = author?.FindElement($".//a");
			if (link != null)
			{
				_AuthorName = link.TextOnScreen.Trim();
				_AuthorProfileUrl = link.GetAttribute("href");
				return;
			}
			_AuthorName = author.TextOnScreen.Trim();
			_AuthorProfileUrl = "";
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

		public override Comment PostComment(string comment)
		{
			// Only the last comment's Id is recorded; a new comment is detected by the last
			// position changing.
			var originalLastCommentId = GetCommentsOnPage().Cast<MComment>().LastOrDefault()?.Id;

			var cmBox = _ContainerDiv.FindElement($".//textarea[@id='composerInput']");
			if (cmBox == null) throw new Exception("cant find textbox");
			cmBox.Click();
			var focusedElement = _Browser.GetFocusedElement();
			if (focusedElement == null) throw new Exception("cant focus on anything");
			focusedElement.SendKeys(comment);
			focusedElement.SendKeys(OpenQA.Selenium.Keys.Enter);

			var timeout = DateTime.UtcNow;
			while (DateTime.UtcNow < timeout + TimeSpan.FromSeconds(30))
			{
				Thread.Sleep(1000);
				var lastComment = GetCommentsOnPage().Cast<MComment>().LastOrDefault();
				if (lastComment != null)
				{
					// Returns when the last Id differs from the recorded one, or when there was no
					// comment before. For example, recorded "x" and now last "y" returns the
					// comment "y"; recorded null returns the first comment seen.
					if ((originalLastCommentId == null && lastComment != null) || originalLastCommentId != lastComment.Id)
					{
						return lastComment;
					}
				}
			}

			throw new TimeoutException("cant find new comment");
		}

		public override Utilities.FacebookWebPage.Comment[] GetCommentsOnPage()
		{
			// Builds a new MComment for each matching element on every call.
			var commentDivs = _ContainerDiv.FindElements($".//div[@data-sigil='comment']");
			var comments = new List<MComment>();
			foreach (var div in commentDivs)
			{
				var comment = new MComment(_Browser, div, this);
				comments.Add(comment);
			}
			return comments.ToArray();
		}

		private BrowserElement GetLoadMoreCommentButton()
		{
			return _ContainerDiv.FindElement($".//div[starts-with(@id, 'see_prev_')]//a");
		}

		public override void LoadMoreComment()
		{
			// Follows the same wait pattern as MComment.LoadMoreReply: returns when there is no
			// button, waits up to 30 seconds for the comment count to change, and otherwise throws
			// TimeoutException.
			var button = GetLoadMoreCommentButton();
			if (button == null) return;
			var count = GetCommentsOnPage()?.Length;
			button.Click();
			var timeout = DateTime.UtcNow;
			while (DateTime.UtcNow < timeout + TimeSpan.FromSeconds(30))
			{
				var newCount = GetCommentsOnPage()?.Length;
				if (newCount == null || (count != null && count.Value == newCount.Value))
				{
					Thread.Sleep(1000);
				}
				else
				{
					return;
				}
			}

			throw new TimeoutException("timeout in loading more comment");
		}

		public override bool HasMoreComment
		{
			get
			{
				return GetLoadMoreCommentButton() != null;
			}
		}
	}
}
