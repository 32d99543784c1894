/*
 * Declares email sending: SendEmail reports success as a bool, while the verification, deletion
 * and password-reset senders return nothing.
 */
using WebApi.Entities;
using WebApi.Models;

namespace WebApi.Services;

public interface IEmailService
{
    bool SendEmail(EmailViewModel emailModel);
    void sendVerificationEmail(Account account, string origin);
    void sendDeleteVerificationEmail(string email, string token, string origin);
    void sendPasswordResetEmail(Account account, string origin);
}
