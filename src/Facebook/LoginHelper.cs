/*
 * Logs a browser into Facebook, or leaves the user to finish by hand. It loops until an element
 * with data-click='profile_icon' is present. Each pass loads the home page and types the given id
 * and, if one is given, the password. When either is missing, showStatus asks the user to finish
 * in the browser. The pass then waits while the login button is shown, plus five more seconds.
 */
using System.Threading;
using OpenQA.Selenium;
using Utilities.Browser;

namespace Utilities.Facebook
{
    public static class LoginHelper
    {
        public static void Login(Browser.Browser browser, string loginId, ShowStatusDelegate showStatus)
        {
            // An empty password makes the other overload ask the user to type the password in the
            // browser.
            Login(browser, loginId, "", showStatus);
        }
        public static void Login(Browser.Browser browser, string loginId, string loginPassword, ShowStatusDelegate showStatus)
        {
            var profileIcons = "//div[@data-click='profile_icon']";
            // The whole pass repeats until the profile icon appears, so a failed or unfinished
            // login is tried again.
            while (!browser.ContainsElement(profileIcons))
            {
                browser.GoTo("https://www.facebook.com");

                //wait login form
                if (!string.IsNullOrEmpty(loginId))
                {
                    var idField = browser.FindElement("//input[@id='email']", null);
                    if (idField == null)
                        return;//dont login, just open

                    // Ctrl+A selects any prefilled text so the typed id replaces it. Tab moves
                    // focus to the password field, which is then filled through GetFocusedElement.
                    idField.SendKeys(Keys.Control + "a");
                    idField.SendKeys(loginId);
                    idField.SendKeys(Keys.Tab);

                    if (!string.IsNullOrEmpty(loginPassword))
                    {
                        var focusedElement = browser.GetFocusedElement();
                        focusedElement.SendKeys(loginPassword);
                        focusedElement.SendKeys(Keys.Enter);
                    }
                    else
                        showStatus("input your password on browser and click Login button");
                }
                else
                    showStatus("input your id and password on browser and click Login button");

                // Polls once a second with no time limit, so a manual login can take as long as
                // the user needs.
                while (browser.ContainsElement("//label[@class='uiButton uiButtonConfirm'][@id='loginbutton']"))
                    Thread.Sleep(1000);

                Thread.Sleep(5000);
            }
        }
    }
}
