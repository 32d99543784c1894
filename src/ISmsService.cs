/*
 * Declares SMS sending: SendSMS reports success as a bool, while SendPasswordResetSms returns
 * nothing.
 */
using WebApi.Entities;

namespace WebApi.Services;

public interface ISmsService
{
    bool SendSMS(string phone, string message);
    void SendPasswordResetSms(Account account, string origin);
}
