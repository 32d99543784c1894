/*
 * Account data sent back to clients, serialized in camelCase; AuthenticateResponse adds the JWT
 * and refresh token returned at login and refresh.
 */
namespace WebApi.Models;

public class AccountResponse
{
    public int Id { get; set; }
    public Guid UserGuid { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public string Role { get; set; }
    public DateTime Created { get; set; }
    public DateTime? Updated { get; set; }
    /// <summary>
    /// Mapped from Account.IsVerified, which depends on Verified.
    /// </summary>
    public bool IsVerified { get; set; }
    public string FirebaseUUID { get; set; }
    public bool EmailNotification { get; set; }
    public bool SmsNotification { get; set; }
    public bool PushNotification { get; set; }
}

public class AuthenticateResponse : AccountResponse
{
    public string JwtToken { get; set; }
    public string RefreshToken { get; set; }
}
