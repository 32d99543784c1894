/*
 * Declares account operations: authentication, token refresh and revoke, two registration paths,
 * password reset, lookups by id, GUID or username, updates and deletion. Every member except
 * OwnsToken returns an IResult or IDataResult wrapper.
 */
using WebApi.Entities;
using WebApi.Models;

namespace WebApi.Services;

public interface IAccountService
{
    /// <summary>
    /// The caller's IP address is passed with authentication, refresh and revoke, so each of these
    /// calls needs it.
    /// </summary>
    IDataResult<AuthenticateResponse> Authenticate(AuthenticateRequest model, string ipAddress);
    IResult RegisterWithSMS(RegisterRequest model);
    IDataResult<AuthenticateResponse> RefreshToken(string token, string ipAddress);
    IResult RevokeToken(string token, string ipAddress);
    IResult Register(RegisterRequest model);
    IResult ForgotPassword(ForgotPasswordRequest model, string baseUri);
    IResult ValidateResetToken(string username, string resetToken);
    IDataResult<AccountResponse> GetById(int id);
    IDataResult<AccountResponse> GetByGuid(Guid guid);
    IDataResult<string> GetAccountGuidByUsername(string username);
    IDataResult<AccountResponse> GetAccountModelByUsername(string username);
    IDataResult<AccountResponse> Create(CreateRequest model);
    IDataResult<AccountResponse> Update(Guid guid, UpdateRequest model);
    IDataResult<AccountResponse> UpdateFirebaseUUID(Guid guid, string firebaseUUID);
    IDataResult<AccountResponse> UpdateNotificationSettings(Guid guid, NotificationModel model);
    /// <summary>
    /// Deletion takes a token as well as the account GUID.
    /// </summary>
    IResult Delete(Guid guid, string token);
    IResult SendDeleteSms(Guid guid);
    bool OwnsToken(string token);
}
