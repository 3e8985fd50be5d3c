/*
 * Reads and drives one post on the desktop layout through its container element. URL, text, time
 * and author are scraped on first use and cached in private fields, while comments are re-read
 * from the page on every call. Posting, clearing and tagging all begin with
 * GetTextboxToPostComment, which clicks the comment box and returns whatever element then has
 * focus. PostComment records the last comment's URL before typing, then polls GetCommentsOnPage
 * until a different last comment appears. LoadMoreComment either goes to the top comment's URL or
 * clicks the previous-comments pager.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using OpenQA.Selenium;
using Utilities.Facebook;

namespace Utilities.FacebookWebPage
{
	public class WWWPost : Post
	{
		internal WWWPost(Browser.Browser browser, Browser.BrowserElement div) : base(browser, div)
		{
		}


		/// <summary>
		/// Cached URL. An empty string marks a post with no timestamp link, so the lookup is not
		/// repeated.
		/// </summary>
		private string _Url;
		public override string Url
		{
			get
			{
				if (_Url == null)
				{
					// The link is taken as the grandparent of the timestampContent span.
					var a = _ContainerDiv.FindElement(".//span", "timestampContent")?.FindElement("./../..", null);
					if (a == null)
					{
						_Url = "";
					}
					else
					{
						_Url = a.GetAttribute("href");
					}
				}
				return _Url;
			}
		}

		private string _Message;
		public override string Message
		{
			get
			{
				if (_Message == null)
				{
					// If the userContent body is missing, the timestamp is clicked and the body is
					// awaited for up to 30 seconds. Failing either step throws.
					var messageBody = _ContainerDiv.FindElement(".//div", "userContent");
					if (messageBody == null)
					{
						// click on timestamp
						var link = _ContainerDiv.FindElement(".//span", "timestampContent");
						if (link == null)
						{
							throw new Exception("cant find post body");
						}
						link.Click();
						messageBody = _ContainerDiv.WaitUntilElementExist(".//div", TimeSpan.FromSeconds(30), "userContent");
						if (messageBody == null)
						{
							throw new Exception("cant load post content");
						}
					}
					else
					{
						// After a see-more link is clicked, the body and link are looked up again
						// each second for up to 30 seconds, stopping once the link is gone or
						// hidden.
						var seeMoreLink = messageBody.FindElement(".//a", "see_more_link");
						if (seeMoreLink != null)
						{
							seeMoreLink.Click();
							var dt = DateTime.UtcNow;
							while (DateTime.UtcNow < dt + TimeSpan.FromSeconds(30))
							{
								System.Threading.Thread.Sleep(1000);
								messageBody = _ContainerDiv.FindElement(".//div", "userContent");
								seeMoreLink = messageBody?.FindElement(".//a", "see_more_link");
								if (seeMoreLink == null || !seeMoreLink.IsDisplayed)
								{
									break;
								}
							}
							// This check runs after the wait. A link that is still visible means
							// the full text never appeared, so the getter throws.
							messageBody = _ContainerDiv.FindElement(".//div", "userContent");
							seeMoreLink = messageBody?.FindElement(".//a", "see_more_link");
							if (seeMoreLink != null && seeMoreLink.IsDisplayed)
							{
								throw new Exception("cant load post content");
							}
						}
					}
					// Only the visible text is cached, trimmed.
					var message = messageBody.TextOnScreen.Trim();
					_Message = message;
				}

				return _Message;
			}
		}

		/// <summary>
		/// Cache for TimeUTC. DateTime.MinValue marks a post with no timestamp.
		/// </summary>
		private DateTime? _Time;
		public override string TimeText { get {

				// Converts the cached time to local time and formats it year first, on a 24-hour
				// clock.
				var tt = TimeUTC;
				tt = tt.ToLocalTime();
				return tt.ToString("yyyy-MM-dd HH:mm:ss");
			} }

		public DateTime TimeUTC
		{
			get
			{
				if (!_Time.HasValue)
				{
					// data-utime is read from the span's parent as whole seconds after the 1970
					// epoch; a value of 90 gives the epoch plus 90 seconds. int.Parse throws if
					// the text is not an integer.
					var timestampContent = _ContainerDiv.FindElement(".//span", "timestampContent")?.FindElement("./..", null);
					if (timestampContent == null)
					{
						_Time = DateTime.MinValue;
					}
					else
					{
						int utcSeconds = int.Parse(timestampContent.GetAttribute("data-utime"));
						_Time = new DateTime(1970, 1, 1) + TimeSpan.FromSeconds(utcSeconds);
					}
				}

				return _Time.Value;
			}
		}

		/// <summary>
		/// Fills both author fields in one pass. It tries a user hovercard link that has text, then
		/// a page hovercard link, and takes that link's text and href. Failing both, it uses the
		/// header span's text with an empty profile URL. If nothing matches, it throws.
		/// </summary>
		private void LoadAuthor()
		{
			var linkToProfile = _ContainerDiv.FindElement(".//a[starts-with(@data-hovercard, '/ajax/hovercard/user.php?') and string-length(text()) > 0]", null);

			if (linkToProfile == null)
			{
				linkToProfile = _ContainerDiv.FindElement(".//a[starts-with(@data-hovercard, '/ajax/hovercard/page.php?') and string-length(text()) > 0]", null);
			}

			if (linkToProfile != null)
			{
				_AuthorName = linkToProfile.TextOnScreen.Trim();
				_AuthorProfileUrl = linkToProfile.GetAttribute("href");
				return;
			}

			

			// case authorName is an span element
			var authorNameSpan = _ContainerDiv.FindElement(".//h5[@data-ft='{\"tn\":\"C\"}']/span/span/span", null);
			if(authorNameSpan == null)
			{
				throw new Exception("cant find author span");
			}

			_AuthorName = authorNameSpan.TextOnScreen.Trim();
			_AuthorProfileUrl = "";
		}

		/// <summary>
		/// null means not loaded yet. LoadAuthor sets both author fields, so whichever getter runs
		/// second reads the cache.
		/// </summary>
		private string _AuthorProfileUrl;
		public override string AuthorProfileUrl
		{ get {
				if(_AuthorProfileUrl == null)
				{
					LoadAuthor();
				}

				return _AuthorProfileUrl;
			} }

		private string _AuthorName;
		public override string AuthorName
		{ get {
				if(_AuthorName == null)
				{
					LoadAuthor();
				}

				return _AuthorName;
			} }

		

		/// <summary>
		/// Handles two kinds of markup. If UFI2Composer roots exist, the last one is clicked to
		/// reveal the rich input when that input is absent. Otherwise the last UFIInputContainer is
		/// used. If there is none, the Comments link is clicked and a container is awaited for up
		/// to 20 seconds.
		/// </summary>
		private Browser.BrowserElement GetTextboxToPostComment()
		{
			var inputContainers = _ContainerDiv.FindElements(".//div[@data-testid='UFI2Composer/root']", null);
			var inputContainer = inputContainers.Length > 0 ? inputContainers.Last() : null;
			Browser.BrowserElement inputBox;
			if (inputContainer != null)
			{
				var xpathToInputTextArea = ".//div[@data-testid='UFI2ComposerInput/comment:rich-input']";
				inputBox = _ContainerDiv.FindElement(xpathToInputTextArea, null);

				if (inputBox == null)
				{
					inputContainer.BringToCenterThenClick();
					inputBox = _ContainerDiv.FindElement(xpathToInputTextArea, null);
				}
			}
			else
			{
				inputContainers = _ContainerDiv.FindElements(".//div", "UFIInputContainer");
				inputContainer = inputContainers.Length > 0 ? inputContainers.Last() : null;
				if (inputContainer == null)
				{
					// search for <a class="_15ko _4vn1" data-comment-prelude-ref="action_link_bling">Comments</a>
					var a_CommentBttn = _ContainerDiv.FindElement(".//a[@data-comment-prelude-ref='action_link_bling']", null);
					if (a_CommentBttn == null)
					{
						throw new Exception("cant find Comments button");
					}
					a_CommentBttn.Click();
					inputBox = _ContainerDiv.WaitUntilElementExist(".//div", TimeSpan.FromSeconds(20), "UFIInputContainer");
				}
				else
				{
					// Prefers the composer inside the container and falls back to the container
					// itself.
					inputBox = inputContainer.FindElement(".//div[@data-testid='ufi_comment_composer']", null);
					if (inputBox == null)
					{
						inputBox = inputContainer;
					}
				}
			}

			if (inputBox == null)
			{
				throw new Exception("cant find textbox");
			}
			// After the click, the window is focused and given one second. The focused element is
			// returned instead of inputBox, so keys go wherever the click placed the caret.
			inputBox.BringToCenterThenClick();
			_Browser.ExecuteJavascript("window.focus();");
			System.Threading.Thread.Sleep(1000);
			var focused = _Browser.GetFocusedElement();
			if (focused == null)
			{
				throw new Exception("cant focus on anything");
			}

			return focused;
		}
		/// <summary>
		/// Polls for at most 30 seconds in all. Once a new last comment is seen, it keeps polling
		/// for up to 10 more seconds and stops early if that comment is the admin's. For example,
		/// if a new comment first shows at 4 s, polling ends by 14 s.
		/// </summary>
		public override Comment PostComment(string comment)
		{
			// URL of the current last comment, or null if there are none. Any later last comment
			// with a different URL counts as the posted one.
			var lastComment = GetCommentsOnPage().Cast<WWWComment>().LastOrDefault()?.Url;

			var txtBox = GetTextboxToPostComment();
			txtBox.SendKeys(comment);
			txtBox.SendKeys(Keys.Enter);
			WWWComment result = null;
			DateTime time_since_begin = DateTime.UtcNow;
			DateTime time_since_find = DateTime.UtcNow;
			while (DateTime.UtcNow < time_since_begin + TimeSpan.FromSeconds(30) && (result == null || DateTime.UtcNow < time_since_find + TimeSpan.FromSeconds(10)))
			{
				try
				{
					var newComment = GetCommentsOnPage().LastOrDefault() as WWWComment;
					if (newComment == null)
					{
						continue;
					}
					if ((lastComment == null && newComment != null) || lastComment != newComment.Url)
					{
						if (result == null)
						{
							time_since_find = DateTime.UtcNow;
						}
						
						result = newComment;

						// this post is confirmed to be sucessfully posted
						if (newComment.IsPostedByAdmin())
						{
							break;
						}
					}
					
				}
				catch (OpenQA.Selenium.StaleElementReferenceException)
				{

				}

				// A StaleElementReferenceException above is swallowed, and the poll is retried
				// after this one-second pause.
				System.Threading.Thread.Sleep(1000);
			}
			// Throws only if no changed last comment was ever seen. A comment that was found but
			// not confirmed as the admin's is still returned.
			if (result == null)
			{
				throw new TimeoutException("cant find new comment");
			}

			return result;
		}

		/// <summary>
		/// Handles two layouts. In the UFI2 list, each top-level li that holds a depth-0 comment
		/// becomes one WWWComment, together with its depth-1 reply list if there is one. Otherwise,
		/// under UFIList, comment divs and UFIReplyList divs are matched in document order and then
		/// grouped below.
		/// </summary>
		public override Comment[] GetCommentsOnPage()
		{
			// ul as root element - group public
			var ulRoot = _ContainerDiv.FindElement(".//div[@data-testid='UFI2CommentsList/root_depth_0']", null);
			if (ulRoot != null)
			{
				var rootDivs = ulRoot.FindElements("./ul/li", null);
				var commentsList = new List<WWWComment>();
				foreach (var ulLi in rootDivs)
				{
					var div_root_depth_0 = ulLi.FindElement(".//div[@data-testid='UFI2Comment/root_depth_0']", null);
					if (div_root_depth_0 != null)
					{
						var div_root_depth_1 = ulLi.FindElement(".//div[@data-testid='UFI2CommentsList/root_depth_1']", null);
						var comment = new WWWComment(_Browser, div_root_depth_0, div_root_depth_1, this);
						commentsList.Add(comment);
					}
				}

				var comments = commentsList.ToArray();
				return comments;
			}


			// div as root element - page
			var rootElement = _ContainerDiv.FindElement(".//div", "UFIList");
			// If there is no UFIList, replies is null and the loop returns an empty array.
			var replies = rootElement?.FindElements(".//div[@aria-label='Comment' or contains(@class, 'UFIReplyList')]", null)?.Where(div => div.GetAttribute("aria-label") == "Comment" || div.HasClass("UFIReplyList")).ToArray();
			{
				var commentElements = replies;
				var commentsList = new List<WWWComment>();
				for (int i = 0; commentElements != null && i < commentElements.Length; i++)
				{
					var div_root_depth_0 = commentElements[i];
					Browser.BrowserElement div_root_depth_1 = null;
					// A reply list directly after a comment is paired with that comment and then
					// skipped. For [comment A, reply list, comment B], A gets the list, i moves
					// past it, and B gets null.
					if (i < commentElements.Length - 1 && commentElements[i + 1].HasClass("UFIReplyList"))
					{
						div_root_depth_1 = commentElements[i + 1];
						i++;
					}
					var comment = new WWWComment(_Browser, div_root_depth_0, div_root_depth_1, this);
					commentsList.Add(comment);
				}

				var comments = commentsList.ToArray();
				return comments;
			}
		}

		/// <summary>
		/// Returns the first depth-0 pager link whose text contains "previous", or null.
		/// HasMoreComment depends on that null.
		/// </summary>
		private Browser.BrowserElement GetLoadMoreCommentButton()
		{
			return _ContainerDiv.FindElements(".//a[@data-testid='UFI2CommentsPagerRenderer/pager_depth_0']", null).FirstOrDefault(a => a.Text.Contains("previous"));
		}
		/// <summary>
		/// Throws if there is no pager or no comment. When the browser is not on the top comment's
		/// URL, it goes there instead of clicking. The pager is clicked only when already on that
		/// URL. Either way, it then waits two seconds.
		/// </summary>
		public override void LoadMoreComment()
		{
			var viewPreviousCommentsButton = GetLoadMoreCommentButton();
			if (viewPreviousCommentsButton == null)
			{
				throw new Exception("no View Previous Comments button");
			}

			// need to reload page to make _Browser.FindElement works again on element of this post
			var comment = GetCommentsOnPage()?.FirstOrDefault() as WWWComment;
			if (comment == null)
			{
				throw new Exception("cant find the top comment");
			}


			if (_Browser.Url != comment.Url)
			{
				_Browser.GoTo(comment.Url);
			}
			else
			{
				// click load more
				viewPreviousCommentsButton.BringToCenterThenClick();
			}

			System.Threading.Thread.Sleep(2000);
		}

		public override bool HasMoreComment { get { return GetLoadMoreCommentButton() != null; } }



		/// <summary>
		/// Sends 500 Backspace keys and then 500 Delete keys to the focused comment box, clearing
		/// up to 500 characters on each side of the caret.
		/// </summary>
		public void ClearCommentInput()
		{
			string backspace_comment = "";
			string deleteForward_comment = "";
			for (int i = 0; i < 500; i++)
			{
				backspace_comment += Keys.Backspace;
				deleteForward_comment += Keys.Delete;
			}
			var txtBox = GetTextboxToPostComment();
			txtBox.SendKeys(backspace_comment);
			txtBox.SendKeys(deleteForward_comment);
		}
		/// <summary>
		/// Receives the matching suggestion names and returns an index into them, or null to pick
		/// none.
		/// </summary>
		public delegate int? SelectMemberToTagDelegate(string[] memberNames);

		/// <summary>
		/// Types @ plus the word at the end of the box. For up to five seconds it looks for either
		/// of two mention suggestion lists, waiting up to five seconds for the second list on each
		/// pass.
		/// </summary>
		public void TagMember(string wordToTag, SelectMemberToTagDelegate selectCallback)
		{
			var txtBox = GetTextboxToPostComment();
			txtBox.SendKeys(Keys.End);
			txtBox.SendKeys("@" + wordToTag);
			System.Threading.Thread.Sleep(1000);

			Browser.BrowserElement taggedUlListDiv = null;
			var dt = DateTime.UtcNow;
			while (taggedUlListDiv == null && DateTime.UtcNow <= dt + TimeSpan.FromSeconds(5))
			{
				taggedUlListDiv = _Browser.FindElement("//ul[@data-testid='group-mentions-input-typeahead']", null);
				if (taggedUlListDiv == null)
				{
					taggedUlListDiv = _Browser.WaitUntilElementExist("//div[@data-testid='mentions-contextual-layer']/ul[@role='listbox']", TimeSpan.FromSeconds(5), null);//Search results appears
				}
			}

			if (taggedUlListDiv == null)
			{
				System.Threading.Thread.Sleep(1000);
				//NO SEARCH RESULTS
			}
			List<Browser.BrowserElement> taggedLiComponents = new List<Browser.BrowserElement>();
			if (taggedUlListDiv != null)
			{
				foreach (var li in taggedUlListDiv.FindElements(".//li", null))
				{
					var t = li.Text.Trim();
					var wordFound = li.FindElement("./div/div[2]/div/div/div", null)?.Text?.Trim();

					// Only suggestions whose name text exactly equals wordToTag are kept.
					if(wordFound != null && wordFound == wordToTag) {
						taggedLiComponents.Add(li);
					}

				}
			}

			// With no list or no match, the callback receives an empty array.
			var selectedIndex = selectCallback(taggedLiComponents.Select(li => li.FindElement("./div/div[2]/div/div/div", null)?.Text?.Trim()).Where(s => s  != null).ToArray());
			// A null choice types a space, waits three seconds and presses Escape, leaving the
			// typed word as plain text.
			if (!selectedIndex.HasValue)
			{
				txtBox.SendKeys(" ");
				System.Threading.Thread.Sleep(3000);
				txtBox.SendKeys(Keys.Escape);
				return;
			}

			// The chosen suggestion is clicked, and a space is typed after it.
			taggedLiComponents[selectedIndex.Value].Click();


			txtBox.SendKeys(" ");
		}
	}

}
