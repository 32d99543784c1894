/*
 * Sends mail over SMTP using the host, port and sender from AppSettings, and wraps it for three
 * kinds of mail: account verification, account deletion and password reset. Each helper builds an
 * EmailViewModel whose body ends with the origin after a CRLF, then calls SendEmail and ignores
 * whether it succeeded.
 */
using System.Net.Mail;
using System.Net.Mime;
using Microsoft.Extensions.Options;
using WebApi.Entities;
using WebApi.Helpers;
using WebApi.Models;

namespace WebApi.Services
{
    public class EmailService : IEmailService
    {
        private readonly AppSettings _appSettings;

        public EmailService(IOptions<AppSettings> appSettings)
        {
            _appSettings = appSettings.Value;
        }

        /// <summary>
        /// Returns false instead of throwing when connecting or sending fails, after logging the
        /// exception through LogHelper.
        /// </summary>
        public bool SendEmail(EmailViewModel emailModel)
        {
            try
            {
                using (var client = new SmtpClient(_appSettings.SmtpHost, _appSettings.SmtpPort))
                using (var mail = new MailMessage(_appSettings.EmailFrom, emailModel.To, emailModel.Subject, emailModel.Body))
                {
                    // Eight-bit transfer encoding sends the body without base64 or
                    // quoted-printable wrapping, so the code in it appears as plain text in the
                    // message data.
                    mail.BodyTransferEncoding = TransferEncoding.EightBit;
                    client.Send(mail);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.doLog("ERROR SendEmail : " + ex.ToString());
                return false;
            }
        }

        public void sendVerificationEmail(Account account, string origin)
        {
            SendEmail(new EmailViewModel
            {
                To = account.Email,
                Subject = "Hesap doğrulama",
                Body = "Doğrulama kodunuz: " + account.VerificationToken + "\r\n" + origin
            });
        }

        public void sendDeleteVerificationEmail(string email, string token, string origin)
        {
            SendEmail(new EmailViewModel { To = email, Subject = "Hesap silme", Body = token + "\r\n" + origin });
        }

        public void sendPasswordResetEmail(Account account, string origin)
        {
            SendEmail(new EmailViewModel
            {
                To = account.Email,
                Subject = "Parola sıfırlama",
                Body = "Parola sıfırlama kodunuz: " + account.ResetToken + "\r\n" + origin
            });
        }
    }
}
