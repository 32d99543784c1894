/*
 * Request bodies the controller binds from JSON, matched to property names without regard to case,
 * plus EmailViewModel, the mail that the email service sends.
 */
namespace WebApi.Models;

public class RegisterRequest
{
    public string UserName { get; set; }
    public string Password { get; set; }
}

public class AuthenticateRequest
{
    public string UserName { get; set; }
    public string Password { get; set; }
}

public class ForgotPasswordRequest
{
    public string UserName { get; set; }
}

public class CreateRequest
{
    public string UserName { get; set; }
    public string Role { get; set; }
}

public class UpdateRequest
{
    public string Email { get; set; }
    /// <summary>
    /// An empty or null field leaves the stored value as it is, through the AutoMapper condition.
    /// </summary>
    public string Phone { get; set; }
}

public class NotificationModel
{
    public bool EmailNotification { get; set; }
    public bool SmsNotification { get; set; }
    public bool PushNotification { get; set; }
}

public class EmailViewModel
{
    public string To { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
}
