/*
 * Represents one comment in a layout where the comment is identified by the URL of its timestamp
 * link, and where a separate element holds its replies and reply box. Field reads go through
 * WWWCommentOrReplyHelper, which first expands any collapsed pager inside the element. Reply
 * posting and paging follow the same snapshot-then-poll pattern as MComment, matching by Url.
 * Delete works through the comment's menu and a confirmation dialog, and SendPrivateMessage works
 * through a dialog form. The reply methods need _ReplyContainerDiv; when it is null, PostReply
 * reloads it from the owner post's live comment list.
 */
using System;
using System.Linq;
using System.Threading;
using OpenQA.Selenium;
using Utilities.Browser;
using Utilities.Facebook;

namespace Utilities.FacebookWebPage
{
	public class WWWComment : Comment
	{
		/// <summary>
		/// May be null. GetRepliesOnPage then returns an empty array, and GetLoadMoreReplyButton
		/// returns null.
		/// </summary>
		private BrowserElement _ReplyContainerDiv;
		private string _Url;
		private string _Id;
		private string _AuthorProfileUrl;
		private string _AuthorName;
		private DateTime? _Time;
		private string _Message;
		private bool? _IsPostedByAdmin;

		public WWWComment(Browser.Browser browser, BrowserElement containerDiv, BrowserElement replyContainerDiv, Post ownerPost)
			: base(browser, containerDiv, ownerPost)
		{
			_ReplyContainerDiv = replyContainerDiv;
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

		public string Id
		{
			get
			{
				if (_Id == null)
				{
					// The Id is derived from Url, so reading it triggers the timestamp-link
					// lookup.
					_Id = UrlHelper.GetIdOfCommentFromUrl(Url);
				}
				return _Id;
			}
		}

		private void LoadAuthor()
		{
			// This helper takes the name before the profile URL, the opposite order to
			// MCommentOrReplyHelper.LoadAuthor.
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
				// TimeUTC has an unspecified DateTimeKind, which ToLocalTime treats as UTC. The
				// local value is then formatted as year-month-day with 24-hour time.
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

		public bool IsPostedByAdmin()
		{
			if (_IsPostedByAdmin == null)
			{
				// The comment counts as posted by an admin when it contains a hovercard link whose
				// data carries type=page_admin.
				_IsPostedByAdmin = _ContainerDiv.Contains(".//a[contains(@data-hovercard, '&type=page_admin&')]");
			}
			return _IsPostedByAdmin.Value;
		}

		private void RefreshReplyContainerOnBrowser()
		{
			// Finds this comment again in a fresh list from the owner post by matching Url, then
			// takes that copy's reply container. It throws when no comment matches.
			var myself = OwnerPost.GetCommentsOnPage().Cast<WWWComment>().FirstOrDefault(c => c.Url == Url);
			if (myself == null)
			{
				throw new Exception("Comment: cant find myself on webpage");
			}
			this._ReplyContainerDiv = myself._ReplyContainerDiv;
		}


		public override Reply PostReply(string reply)
		{
			var originalReplies = GetRepliesOnPage().Cast<WWWReply>().ToArray();

			// Tries the class-based reply link first, then the data-testid one.
			var repBtn = _ContainerDiv.FindElement(".//a", "UFIReplyLink");
			if (repBtn == null)
			{
				repBtn = _ContainerDiv.FindElement($".//a[@data-testid='UFI2Comment/reply-link']");
			}
			if (repBtn == null) throw new Exception("cant find Reply button");
			repBtn.BringToCenterThenClick();

			// Runs after the Reply click, so the lookup sees the page as it stands once Reply was
			// pressed.
			if (_ReplyContainerDiv == null)
			{
				RefreshReplyContainerOnBrowser();
			}

			var replyBox = _ReplyContainerDiv.FindElement($".//div[@role='textbox']");

			if (replyBox == null) throw new Exception("cant find textbox");

			replyBox.Click();
			// Focuses the window before reading the focused element. The check below requires a
			// div with class notranslate, so the text is only typed into that kind of element;
			// anything else throws with its tag and class.
			_Browser.ExecuteJavascript("window.focus();");
			var focusedElement = _Browser.GetFocusedElement();
			if (focusedElement == null) throw new Exception("cant focus on anything");
			if (focusedElement.TagName != "div" || focusedElement.HasClass("notranslate") == false)
				throw new Exception("focused element ([" + focusedElement.TagName +"." + focusedElement.GetAttribute("class") +"] is not correct");
			focusedElement.SendKeys(reply);
			// Enter submits the reply; there is no separate send button here.
			focusedElement.SendKeys(Keys.Enter);

			var timeout = DateTime.UtcNow;
			while (DateTime.UtcNow < timeout + TimeSpan.FromSeconds(30))
			{
				Thread.Sleep(1000);
				WWWComment[] comments;
				try
				{
					comments = OwnerPost.GetCommentsOnPage().Cast<WWWComment>().ToArray();
				}
				catch (Exception)
				{
					comments = null;
				}
				// Works like MComment.PostReply but matches the comment and its replies by Url.
				// Example: with snapshot URLs {u1} and page replies u1, u2, it returns u2.
				var newComment = comments?.FirstOrDefault(c => c.Url == Url);
				if (newComment != null)
				{
					var newReply = newComment.GetRepliesOnPage().Cast<WWWReply>().FirstOrDefault(r => originalReplies == null || Array.Exists(originalReplies, r2 => r.Url == r2.Url) == false);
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
			// Checks two pager link classes in turn; the null-conditional calls give null when
			// there is no reply container.
			var btn = _ReplyContainerDiv?.FindElement(".//a", "UFIPagerLink");
			if (btn == null)
			{
				btn = _ReplyContainerDiv?.FindElement(".//a", "UFICommentLink");
			}
			return btn;
		}

		public override void LoadMoreReply()
		{
			// Same wait as MComment.LoadMoreReply: up to 30 seconds for the reply count to change,
			// then TimeoutException.
			var button = GetLoadMoreReplyButton();
			if (button == null) return;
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
				return GetLoadMoreReplyButton() != null;
			}
		}


		public override Utilities.FacebookWebPage.Reply[] GetRepliesOnPage()
		{
			// Without a reply container there is nothing to search, so the result is empty rather
			// than null.
			if(_ReplyContainerDiv == null)
			{
				return new Reply[0];
			}
			// Walks up from the reply container to the nearest li. Reaching html (or a null
			// parent) ends the walk with null, and then the older reply selector is used.
			BrowserElement li = _ReplyContainerDiv;
			while(true)
			{
				if (li == null) break;
				if (li.TagName == "li") break;
				li = li.TagName == "html" ? null : li.FindElement("..");
			}
			BrowserElement[] repDivs;
			// With no li ancestor, replies are the class-based reply divs inside the reply
			// container. Otherwise they are the direct child divs of the depth-1 list under the
			// li.
			if (li == null)
			{
				repDivs = _ReplyContainerDiv.FindElements($".//div[@aria-label='Comment reply']", "UFIComment");	
			}
			else
			{
				repDivs = li.FindElements($".//div[@data-testid='UFI2CommentsList/root_depth_1']/div");
			}
			var replies = repDivs.Select(div => new WWWReply(_Browser, div, this)).ToArray();
			return replies;
		}

		public void ClickTimestampAnchor()
		{
			// GetTimestampAnchor first expands any pager inside the comment, so this click can
			// follow a pager click.
			var timeElem = WWWCommentOrReplyHelper.GetTimestampAnchor(_ContainerDiv);
			if (timeElem == null) throw new Exception("cant find timestamp anchor");
			timeElem.BringToCenterThenClick();
		}
	
		public void Delete()
		{
			// Opens the comment menu through either the close button or the menu toggle, whichever
			// exists.
			var threeDot = _ContainerDiv.FindElement($".//a[@data-testid='ufi_comment_close_button']");
			if(threeDot == null)
			{
				threeDot = _ContainerDiv.FindElement($".//button[@data-testid='UFI2CommentMenu/toggle']");
			}
			if (threeDot == null) throw new Exception("cant find three dot button");
			threeDot.Click();

			// Each attempt searches for up to ten seconds for the Delete item, then clicks it. A
			// stale element leads to a fresh search after one second. The fourth stale failure
			// (attempt 3) is rethrown.
			for (int attempt = 0; ; attempt++)
			{
				BrowserElement delBtn = null;
				var menuTimeout = DateTime.UtcNow;
				while (delBtn == null && DateTime.UtcNow < menuTimeout + TimeSpan.FromSeconds(10))
				{
					delBtn = _Browser.FindElement($"//a[@data-testid='ufi_comment_menu_delete']");
					if (delBtn == null)
					{
						// Fallback: scans every contextual layer for a displayed menu item whose
						// trimmed text is "Delete…"; when several match, the last one wins.
						foreach (var layer in _Browser.FindElements($"//div", "uiContextualLayer"))
						{
							foreach (var item in layer.FindElements($".//a[@role='menuitem']"))
							{
								if (item.TextOnScreen.Trim() == "Delete…" && item.IsDisplayed)
								{
									if (delBtn != null)
									{
										Console.WriteLine();
									}
									delBtn = item;
								}
							}
						}
					}
					if (delBtn == null)
					{
						Thread.Sleep(1000);
					}
				}
				if (delBtn == null) throw new Exception("cant find Delete menu");
				try
				{
					delBtn.BringToCenterThenClick();
					break;
				}
				catch (StaleElementReferenceException)
				{
					if (attempt == 3) throw;
				}
				Thread.Sleep(1000);
			}

			BrowserElement cnfDlgBtn;
			{
				// Waits up to ten seconds for either form of the confirmation button, checking the
				// data-testid one first.
				var timeout = DateTime.UtcNow;
				cnfDlgBtn = null;
				while (cnfDlgBtn == null && DateTime.UtcNow < timeout + TimeSpan.FromSeconds(10))
				{
					cnfDlgBtn = _Browser.FindElement($"//a[@data-testid='ufi_hide_dialog_delete_button']");
					if (cnfDlgBtn != null)
					{
						break;
					}
					cnfDlgBtn = _Browser.FindElement($"//a[@action='cancel' and text()='Delete']", "layerCancel");
					if (cnfDlgBtn != null)
					{
						break;
					}
					Thread.Sleep(1000);
				}
			}
			if (cnfDlgBtn == null) throw new Exception("cant find Delete button");
			cnfDlgBtn.Click();
		}


		private BrowserElement GetPrivateMessageButton()
		{
			return _ContainerDiv.FindElement($".//a[contains(@href, '/messaging/')]");
		}

		public bool CanSendPrivateMessage
		{
			get
			{
				return (GetPrivateMessageButton() != null);
			}
		}

		public void SendPrivateMessage(string msg)
		{
			BrowserElement pmDlg = null;
			// Up to two tries. After clicking, it waits two seconds, switches back to the tab that
			// was current before the click, and then waits up to ten seconds for the private-reply
			// form.
			for (int attempt = 0; pmDlg == null && attempt < 2; attempt++)
			{
				var pmBtn = GetPrivateMessageButton();
				if (pmBtn == null) throw new Exception("cant find Message button");
				var prevTab = _Browser.CurrentTabId;
				pmBtn.BringToCenterThenClick();
				Thread.Sleep(2000);
				_Browser.SwitchTabTo(prevTab);

				pmDlg = _Browser.WaitUntilElementExist($"//form[contains(@action, '/messaging/private_reply/')]", TimeSpan.FromSeconds(10));
			}
			if (pmDlg == null) throw new Exception("cant find form");

			var msgBox = pmDlg.WaitUntilElementExist($".//textarea", TimeSpan.FromSeconds(10));
			if (msgBox == null) throw new Exception("cant find textarea");
			msgBox.SendKeys(msg);

			// After submit, it checks every three seconds for up to 30 seconds until the form's
			// submit button is gone or hidden. A button that is still visible afterwards throws.
			var sendBtn = pmDlg.FindElement($".//button[@type='submit'][contains(@class, 'layerConfirm')]");
			sendBtn.Click();
			{
				var timeout = DateTime.UtcNow;
				while (DateTime.UtcNow < timeout + TimeSpan.FromSeconds(30))
				{
					Thread.Sleep(3000);
					pmDlg = _Browser.FindElement($"//form[contains(@action, '/messaging/private_reply/')]");
					sendBtn = pmDlg?.FindElement($".//button[@type='submit'][contains(@class, 'layerConfirm')]");
					if (sendBtn == null || !sendBtn.IsDisplayed)
					{
						break;
					}
				}
			}
			if (sendBtn != null && sendBtn.IsDisplayed)
				throw new Exception("send button is still there");

			// The layerCancel button is then clicked and polled once a second until it disappears;
			// one still showing after 30 seconds throws.
			var closeBtn = _Browser.WaitUntilElementExist($".//a[@role='button'][contains(@class, 'layerCancel')]", TimeSpan.FromSeconds(30));
			if (closeBtn == null || !closeBtn.IsDisplayed) throw new Exception("cant find close button");
			closeBtn.Click();
			{
				var timeout = DateTime.UtcNow;
				while (DateTime.UtcNow < timeout + TimeSpan.FromSeconds(30))
				{
					Thread.Sleep(1000);
					closeBtn = _Browser.FindElement($".//a[@role='button'][contains(@class, 'layerCancel')]");
					if (closeBtn == null || !closeBtn.IsDisplayed)
					{
						break;
					}
				}
			}
			if (closeBtn != null && closeBtn.IsDisplayed)
				throw new Exception("confirm dialog is still there");
		}
	}

	/// <summary>
	/// Shared lookups for WWWComment and WWWReply. Each public method first clicks any nested pager
	/// link inside the element.
	/// </summary>
	internal static class WWWCommentOrReplyHelper
	{
		private static void ExpandIfNecessary(BrowserElement element)
		{
			// Clicks the first pager link found and returns without waiting for the page to
			// update.
			var expand = element.FindElement($".//a[starts-with(@data-testid, 'UFI2CommentsPagerRenderer/pager_depth_')]");
			if (expand == null) return;
			expand.BringToCenterThenClick();
		}

		public static BrowserElement GetTimestampAnchor(BrowserElement element)
		{
			ExpandIfNecessary(element);
			// The anchor is the parent of the abbr with class livetimestamp; null when no such
			// abbr exists.
			return element.FindElement(".//abbr", "livetimestamp")?.FindElement("..");
		}

		public static string GetUrl(BrowserElement element)
		{
			var timeElem = GetTimestampAnchor(element);
			if (timeElem == null) throw new Exception("cant find timestamp anchor");
			return timeElem.GetAttribute("href");
		}

		public static void LoadAuthor(BrowserElement element, out string name, out string profileUrl)
		{
			ExpandIfNecessary(element);
			// Tries user hovercard links first, then generic hovercard links. Both require
			// non-empty text, so links without text are skipped.
			var a = element.FindElement($".//a[starts-with(@data-hovercard, '/ajax/hovercard/user.php?') and string-length(text()) > 0]");
			if (a == null)
			{
				a = element.FindElement($".//a[starts-with(@data-hovercard, '/ajax/hovercard/hovercard.php?') and string-length(text()) > 0]");
			}
			if (a == null)
				throw new Exception("cant find author anchor");

			name = a.Text.Trim();
			profileUrl = a.GetAttribute("href");
		}


		public static DateTime GetTimeUTC(BrowserElement element)
		{
			ExpandIfNecessary(element);
			var abbr = GetTimestampAnchor(element)?.FindElement("./abbr");
			if (abbr == null) throw new Exception("cant find timestamp abbr");
			// data-utime is read as whole seconds since the Unix epoch; for example, 3600 gives
			// one hour past it. int.Parse throws when the attribute is missing or not an integer.
			var utime = int.Parse(abbr.GetAttribute("data-utime"));
			var timeUTC = new DateTime(1970, 1, 1) + TimeSpan.FromSeconds(utime);
			return timeUTC;
		}

		public static string GetMessage(BrowserElement element)
		{
			ExpandIfNecessary(element);
			// The last span under the comment body is taken as the message text.
			var body = element.FindElements($".//div[@data-testid='UFI2Comment/body']//span")?.LastOrDefault();
			if (body == null) throw new Exception("cant find comment body");

			var seeMore = body.FindElement($".//a[text()='See More']");
			if (seeMore != null)
			{
				seeMore.Click();
			}
			// Re-queries after the possible See More click, so the text is read from the body as
			// it is now rather than from the element found before.
			body = element.FindElements($".//div[@data-testid='UFI2Comment/body']//span")?.LastOrDefault();
			return body.TextOnScreen.Trim();
		}
	}
}
