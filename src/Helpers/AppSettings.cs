/*
 * Options bound from the AppSettings configuration section; tests override single keys such as
 * RegisterOn, RegisterWith, SmsGatewayUrl and SmtpPort.
 */
namespace WebApi.Helpers;

public class AppSettings
{
    public string Secret { get; set; }
    public int RefreshTokenTTL { get; set; }
    public string RegisterOn { get; set; }
    public string RegisterWith { get; set; }
    public string Origin { get; set; }
    public string ShowAccountIdInResponse { get; set; }
    public string SmsGatewayUrl { get; set; }
    public string SmtpHost { get; set; }
    public int SmtpPort { get; set; }
    public string EmailFrom { get; set; }
}
