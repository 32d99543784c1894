/*
 * Database row for one account, holding login data, verification and reset codes, failed-login
 * tracking and notification choices.
 */
namespace WebApi.Entities;

public class Account
{
    public int Id { get; set; }
    public Guid UserGuid { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public string PasswordHash { get; set; }
    public string Role { get; set; }
    public int AcceptTerms { get; set; }
    public string VerificationToken { get; set; }
    public DateTime? Verified { get; set; }
    /// <summary>
    /// Derived from Verified rather than stored, so setting Verified to any time marks the account
    /// verified.
    /// </summary>
    public bool IsVerified => Verified.HasValue;
    public string ResetToken { get; set; }
    public DateTime? ResetTokenExpires { get; set; }
    public DateTime Created { get; set; }
    public DateTime? Updated { get; set; }
    public DateTime? LastAttempt { get; set; }
    /// <summary>
    /// Six wrong passwords in a row lead to the account being suspended.
    /// </summary>
    public int UnsuccessfullLoginCount { get; set; }
    public string FirebaseUUID { get; set; }
    public bool EmailNotification { get; set; }
    public bool SmsNotification { get; set; }
    public bool PushNotification { get; set; }
}
