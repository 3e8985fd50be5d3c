/*
 * Sends a plain-text email through Gmail's SMTP server on port 587 with SSL, signing in with the
 * sender address and an app password.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace Utilities
{
    public class Gmail
    {
        public static void Send(string sender_email, string sender_app_password, string recipient_email, string subject, string body)
        {
            try
            {
                var message = new MailMessage();
                var smtp = new SmtpClient("smtp.gmail.com");
                message.From = new MailAddress(sender_email);
                message.To.Add(recipient_email);
                message.Subject = subject;
                message.Body = body;
                smtp.Port = 587;
                smtp.Credentials = new NetworkCredential(sender_email, sender_app_password);
                smtp.EnableSsl = true;
                smtp.Send(message);

            }
            catch (Exception)
            {
                // Any SMTP or address error reaches the caller unchanged; nothing is retried.
                throw;
            }
        }
    }
}
