/*
 * Represents one comment element under a post and reads its Id, author, time and message through
 * MCommentOrReplyHelper on first access, caching each value in a field. PostReply clicks the
 * comment's reply link, types into the inline composer and presses the submit button. It then
 * polls the owner post's comment list until this comment, matched by Id, shows a reply whose Id
 * was not in the snapshot taken before posting. LoadMoreReply and HasMoreReply page in older
 * replies, and GetRepliesOnPage builds fresh MReply wrappers from the live page on every call.
 */
using System;
using System.Linq;
using System.Threading;
using Utilities.Browser;
using Utilities.Facebook;

namespace Utilities.FacebookWebPage
{
	public class MComment : Comment
	{
		private string _Id;
		private string _AuthorProfileUrl;
		private string _AuthorName;
		private string _TimeText;
		private string _Message;

		public MComment(Browser.Browser browser, BrowserElement containerDiv, Post ownerPost)
			: base(browser, containerDiv, ownerPost)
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
					// Only the profile URL is kept here; the name output is thrown away, so
					// AuthorName makes its own LoadAuthor call.
					MCommentOrReplyHelper.LoadAuthor(_ContainerDiv, out _AuthorProfileUrl, out var authorName);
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
					MCommentOrReplyHelper.LoadAuthor(_ContainerDiv, out var authorProfileUrl, out _AuthorName);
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

		public override Reply PostReply(string reply)
		{
			// Snapshot of the replies before posting; the polling loop below treats any reply
			// whose Id is not in this set as the one just posted.
			var originalReplies = GetRepliesOnPage().Cast<MReply>().ToArray();

			var repBtn = _ContainerDiv.FindElement($".//a[contains(@data-uri, '/comment/replies/?')]");
			if (repBtn == null) throw new Exception("cant find Reply button");
			repBtn.Click();

			var replyBox = _ContainerDiv.WaitUntilElementExist($".//textarea[starts-with(@id, 'comment_replies_inline_composer_input_')]", TimeSpan.FromSeconds(10));
			if (replyBox == null) throw new Exception("cant find textbox");
			replyBox.Click();

			var focusedElement = _Browser.GetFocusedElement();
			if (focusedElement == null) throw new Exception("cant focus on anything");

			focusedElement.SendKeys(reply);

			// Send loop: once a second for up to ten seconds it clicks the submit button. After at
			// least one click, a missing, hidden or disabled button means the send went through
			// and the loop ends. Before any click, a missing button makes Click throw, and the
			// empty catch turns that into another try. Each WaitUntilElementExist can itself wait
			// up to ten seconds.
			bool sendTried = false;
			var timeoutSpam = DateTime.UtcNow;
			while (DateTime.UtcNow <= timeoutSpam + TimeSpan.FromSeconds(10))
			{
				try
				{
					var sendBtn = _ContainerDiv.WaitUntilElementExist($".//button[@data-sigil='touchable composer-submit']", TimeSpan.FromSeconds(10));
					if (sendBtn == null || !sendBtn.IsDisplayed || !string.IsNullOrEmpty(sendBtn.GetAttribute("disabled")) )
					{
						if (sendTried)
						{
							break;
						}
					}
					sendBtn.Click();
					sendTried = true;
				}
				catch
				{
				}
				Thread.Sleep(1000);
			}
			// No click succeeded within the window, so nothing was submitted.
			if (sendTried == false)
				throw new Exception("cant find Reply button");

			// For up to 30 seconds the comment list is re-read from the owner post rather than
			// reusing _ContainerDiv. A failure while listing counts as "not there yet" instead of
			// ending the wait.
			var timeout = DateTime.UtcNow;
			while (DateTime.UtcNow < timeout + TimeSpan.FromSeconds(30))
			{
				Thread.Sleep(1000);
				MComment[] comments;
				try
				{
					comments = OwnerPost.GetCommentsOnPage().Cast<MComment>().ToArray();
				}
				catch (Exception)
				{
					comments = null;
				}
				var newComment = comments?.FirstOrDefault(c => c.Id == this.Id);
				if (newComment != null)
				{
					// Returns the first reply whose Id is not in the snapshot. For example, with
					// snapshot Ids {a, b} and page replies a, b, c, it returns c.
					var newReply = newComment.GetRepliesOnPage().Cast<MReply>().FirstOrDefault(r => originalReplies == null || Array.Exists(originalReplies, r2 => r.Id == r2.Id) == false);
					if (newReply != null)
					{
						return newReply;
					}
				}
			}

			throw new TimeoutException("cant find new reply");
		}

		private BrowserElement GetLoadMoreReplyButton()
		{
			return _ContainerDiv.FindElement($".//div[@data-sigil='replies-see-prev']");
		}

		/// <summary>
		/// Returns at once when there is no button. Otherwise it records the reply count, clicks,
		/// and checks every second for up to 30 seconds until the count differs, whether it went up
		/// or down. An unchanged count ends in TimeoutException. For example, 5 replies before and
		/// 15 after returns on the first change seen.
		/// </summary>
		public override void LoadMoreReply()
		{
			var button = GetLoadMoreReplyButton();
			if (button == null) return;
			// GetRepliesOnPage may itself click a "more" link and sleep a second, so counting can
			// change the page.
			var count = GetRepliesOnPage()?.Length;
			button.Click();
			var timeout = DateTime.UtcNow;
			while (DateTime.UtcNow < timeout + TimeSpan.FromSeconds(30))
			{
				var newCount = GetRepliesOnPage()?.Length;
				if (newCount == null || (count != null && count.Value == newCount.Value))
				{
					Thread.Sleep(1000);
				}
				else
				{
					return;
				}
			}

			throw new TimeoutException("timeout in loading more reply");
		}


		public override bool HasMoreReply
		{
			get
			{
				// True while the previous-replies element exists, so callers can call
				// LoadMoreReply until this turns false.
				return GetLoadMoreReplyButton() != null;
			}
		}


		public override Utilities.FacebookWebPage.Reply[] GetRepliesOnPage()
		{

			// Clicks the first "more replies" link if one is present and waits a fixed second, so
			// the list below includes the expanded replies; reading replies therefore also alters
			// the page.
			var moreLink = _ContainerDiv.FindElement($".//div[starts-with(@id, 'comment_replies_more_1')]//a");
			if (moreLink != null)
			{
				moreLink.Click();
				Thread.Sleep(1000);
			}

			var repDivs = _ContainerDiv.FindElements($".//div[@data-sigil='comment inline-reply']");
			// Wrappers are rebuilt on each call; nothing is cached between calls.
			var replies = repDivs.Select(div => new MReply(_Browser, div, this)).ToArray();
			return replies;
		}
	}
}
