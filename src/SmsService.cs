/*
 * Sends text messages by posting JSON with phone and message to the gateway URL from AppSettings,
 * and builds the password-reset text.
 */
using RestSharp;
using Microsoft.Extensions.Options;
using WebApi.Entities;
using WebApi.Helpers;

namespace WebApi.Services
{
    public class SmsService : ISmsService
    {
        private readonly AppSettings _appSettings;

        public SmsService(IOptions<AppSettings> appSettings)
        {
            _appSettings = appSettings.Value;
        }

        public bool SendSMS(string phone, string message)
        {
            try
            {
                var client = new RestClient(_appSettings.SmsGatewayUrl);
                var request = new RestRequest("", Method.Post);
                request.AddJsonBody(new { phone, message });
                var response = client.Execute(request);
                // A non-success status is logged with its code and reported as false. A thrown
                // exception is logged and also gives false, so callers never see an exception.
                if (!response.IsSuccessful)
                {
                    LogHelper.doLog("ERROR SendSMS : " + phone + " " + response.StatusCode + " " + response.ErrorMessage);
                }
                return response.IsSuccessful;
            }
            catch (Exception ex)
            {
                LogHelper.doLog("ERROR SendSMS : " + ex.ToString());
                return false;
            }
        }

        public void SendPasswordResetSms(Account account, string origin)
        {
            // Falls back to UserName when Phone is null, and the send result is discarded.
            SendSMS(account.Phone ?? account.UserName, "Parola sıfırlama kodunuz: " + account.ResetToken + " " + origin);
        }
    }
}
