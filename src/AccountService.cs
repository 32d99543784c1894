/*
 * Manages user accounts for the login API: registration by email or phone, password login with a
 * lockout counter, JWT and refresh-token issue, rotation and revocation, password reset by SMS,
 * profile and notification updates, and delete confirmation. Every public method reads or writes
 * Account and RefreshToken rows through the shared AuthenticationContext and commits with
 * SaveChanges before it builds its reply. Replies are IResult or IDataResult objects, and their
 * messages come from the localizer by key. The AppSettings switches RegisterWith, RegisterOn and
 * ShowAccountIdInResponse select branches in many methods. Generated passwords and codes go out
 * over SMS or email only after the row holding their hash or value is saved.
 */
using AutoMapper;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using WebApi.Entities;
using WebApi.Helpers;
using WebApi.Models;
using RestSharp;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UserAuthApi.Localization;
using Microsoft.Extensions.Localization;

namespace WebApi.Services
{
    /// <summary>
    /// Returns every expected failure as an ErrorResult or ErrorDataResult instead of throwing;
    /// several methods also catch any exception, log it and turn it into a SystemError result.
    /// </summary>
    public class AccountService : IAccountService
    {
        private readonly AuthenticationContext _context;
        private readonly IMapper _mapper;
        /// <summary>
        /// Read once from IOptions at construction, so configuration changes made later are not
        /// seen by this instance; all switches in it are compared as strings such as "0", "email"
        /// and "phone".
        /// </summary>
        private readonly AppSettings _appSettings;
        private readonly IEmailService _emailService;
        private readonly ISmsService _smsService;
        private readonly IStringLocalizer<Strings>_localizer;  //Localizer

        public AccountService(
            AuthenticationContext context,
            IMapper mapper,
            IOptions<AppSettings> appSettings, IEmailService emailService, ISmsService smsService, IStringLocalizer<Strings> localizer)
        {
            _context = context;
            _mapper = mapper;
            _appSettings = appSettings.Value;
            _emailService = emailService;
            _smsService = smsService;
            _localizer = localizer;
        }

        /// <summary>
        /// Builds the account from the request with AutoMapper, fills in server-side fields, and
        /// then branches on RegisterWith: email accounts keep the password the user chose, while
        /// phone accounts get a generated password sent by SMS.
        /// </summary>
        public IResult Register(RegisterRequest model)
        {
            
            // RegisterOn : 0 => kapatıldı, 1 => açıldı
            if (_appSettings.RegisterOn == "0") {
                // The string "0" is the only value that turns registration off; any other value,
                // including an empty one, lets it go on.
                return new ErrorResult(_localizer["RegistrationDeactivated"].Value);
            }


            // The duplicate check and the first-account count below are separate queries, each run
            // before the new row is added.
            if (_context.Accounts.Any(x => x.UserName == model.UserName)) {
                return new ErrorResult(_localizer["AccountExist"].Value);
            }


            // map model to new account object
            var account = _mapper.Map<Account>(model);

            // first registered account is an admin
            var isFirstAccount = _context.Accounts.Count() == 0;
            // Only an empty Accounts table gives the Admin role, so the very first registration
            // becomes the administrator.
            account.Role = isFirstAccount ? "Admin" : "User";
            account.Created = DateTime.UtcNow;
            // Three random bytes render as six hex characters, so this code is six characters
            // long.
            account.VerificationToken = randomTokenString(3);
            account.UserGuid = Guid.NewGuid();
            account.EmailNotification = true;
            account.SmsNotification = true;
            account.PushNotification = true;

            
            // Any RegisterWith value other than "email" or "phone" falls to the final branch,
            // which saves nothing.
            if (_appSettings.RegisterWith == "email")
            {
                account.Email = model.UserName;
                // The email path hashes the password the caller sent and does not set Verified, so
                // the account stays unverified after this call.
                account.PasswordHash = Crypto.ComputeSha256Hash(model.Password);
                // save account
                _context.Accounts.Add(account);
                _context.SaveChanges();
                _emailService.sendVerificationEmail(account, _appSettings.Origin);
                return new SuccessResult(_localizer["RegisterSuccess"].Value); //dil
            }
            else if (_appSettings.RegisterWith == "phone")   // kiritm sıasında ki gibi parola oluşturuluyor
            {
                // Six random bytes give a 12-character uppercase hex password; only its hash is
                // stored, and the plain value exists only in the SMS text.
                String passwd = randomTokenString(6);
                account.PasswordHash = Crypto.ComputeSha256Hash(passwd);
                // Phone accounts are stamped as verified at once, with local time rather than UTC,
                // so they can log in with the texted password without a separate verification
                // step.
                account.Verified = DateTime.Now;
                account.Phone = model.UserName;
                // save account
                _context.Accounts.Add(account);
                _context.SaveChanges();

                String newMsg = "Kayıtlanma tamamlandı, " + passwd + " parolasıyla giriş yapabilirsiniz.";

                // The SMS goes to UserName, which on this path holds the phone number; its bool
                // return is ignored, so success is reported even if sending fails.
                _smsService.SendSMS(account.UserName, newMsg);

                return new SuccessResult(_localizer["RegisterSuccess"].Value);
            } 
            else
            {
                return new ErrorResult(_localizer["RegisterWithError"].Value);
            }
            
        }

        /// <summary>
        /// Runs the checks in a fixed order: username format, account lookup, verification,
        /// lockout, and only then the password. On success it resets the failure counter, issues a
        /// JWT and a new refresh token, prunes old tokens, and saves everything in one SaveChanges.
        /// </summary>
        public IDataResult<AuthenticateResponse> Authenticate(AuthenticateRequest model, string ipAddress)
        {
            try
            {
                // Phone numbers are format-checked only when RegisterWith is not "email"; in email
                // mode any string is looked up as is.
                if (_appSettings.RegisterWith != "email" && !IsValidNumber(model.UserName))
                {
                    return new ErrorDataResult<AuthenticateResponse>(_localizer["UsernameError"].Value);
                }

                var account = _context.Accounts.SingleOrDefault(x => x.UserName == model.UserName);

                if (account == null)
                {
                    return new ErrorDataResult<AuthenticateResponse>(_localizer["AccountNotFound"].Value);

                }
                else if (!account.IsVerified) //Accountın doğrulanmış olması
                {
                    return new ErrorDataResult<AuthenticateResponse>(_localizer["AccountNotValid"].Value);
                }
                else if (account.UnsuccessfullLoginCount > 5) // Accountın açık veya Kapanmış olması
                {
                    // The lockout check comes before the password check, so a locked account is
                    // refused even with the right password. Counts 0 to 5 are allowed; for
                    // example, at count 5 a wrong password raises it to 6, and every later attempt
                    // stops here until ForgotPassword or ValidateResetToken sets the counter back
                    // to 0.
                    return new ErrorDataResult<AuthenticateResponse>(_localizer["AccountSuspended"].Value);
                }

                else if (!Crypto.Verify(model.Password, account.PasswordHash))  //Password Kontrolü
                {
                    // The failed attempt is saved at once, before returning, so the counter grows
                    // even though no token is issued.
                    account.UnsuccessfullLoginCount++;
                    account.LastAttempt = DateTime.Now;
                    _context.Update(account);
                    _context.SaveChanges();
                    return new ErrorDataResult<AuthenticateResponse>(_localizer["WrongCrendetials"].Value);
                }


                // A correct password clears the failure count, so only failures in a row lead to
                // lockout.
                account.UnsuccessfullLoginCount = 0;
                account.LastAttempt = DateTime.Now;

                // authentication successful so generate jwt and refresh tokens
                var jwtToken = generateJwtToken(account);
                // The new refresh token gets the account id before it is added, so the context
                // links it to this account when SaveChanges runs.
                var refreshToken = generateRefreshToken(ipAddress);
                refreshToken.AccountId = account.Id;

                // save refresh token
                _context.RefreshTokens.Add(refreshToken);

                // remove old refresh tokens from account
                removeOldRefreshTokens(account);

                // The new token, the pruned old tokens and the account changes are all committed
                // together by this single save.
                _context.Update(account);
                _context.SaveChanges();
                var Res = _mapper.Map<AuthenticateResponse>(account);
                Res.JwtToken = jwtToken;
                Res.RefreshToken = refreshToken.Token;

                // Id is zeroed on the response after the save, so the stored key is not changed
                // and only the caller does not see it.
                if (_appSettings.ShowAccountIdInResponse == "0")
                {
                    Res.Id = 0;
                }

                return new SuccessDataResult<AuthenticateResponse>(Res, _localizer["Success"].Value);
            }
            catch (Exception ex)
            {
                LogHelper.doLog("Exeption: " + ex.ToString());
                return new ErrorDataResult<AuthenticateResponse>("Unkonwn Error Check Log Files...");
            }

        }

        /// <summary>
        /// Phone-only signup: it refuses an existing username and otherwise creates a verified User
        /// account with a generated 12-hex-character password that is then sent by SMS.
        /// </summary>
        public IResult RegisterWithSMS(RegisterRequest model)
        {
            try
            {
                if (!IsValidNumber(model.UserName))
                {
                    return new ErrorDataResult<AccountResponse>(_localizer["UsernameError"].Value);
                }

                // SingleOrDefault throws if two rows share this username; the catch below turns
                // that into a SystemError result.
                var account = _context.Accounts.SingleOrDefault(x => x.UserName == model.UserName);

                // The password is generated before the existence check, so it is thrown away when
                // the account already exists.
                String passwd = randomTokenString(6);
                String smsBody;
                if (account == null)
                {
                    // map model to new account object
                    account = _mapper.Map<Account>(model);

                    account.Role = "User";
                    account.Created = DateTime.UtcNow;
                    account.VerificationToken = randomTokenString(3);
                    account.UserGuid = Guid.NewGuid();
                    account.PasswordHash = Crypto.ComputeSha256Hash(passwd);
                    account.Verified = DateTime.Now;
                    account.Phone = model.UserName;
                    // The new account starts with one counted failure, so five more wrong
                    // passwords (count above 5) are enough to lock it.
                    account.UnsuccessfullLoginCount = 1;
                    account.LastAttempt = DateTime.Now;

                    _context.Accounts.Add(account);
                    _context.SaveChanges();

                    

                }
                else
                {
                    return new ErrorDataResult<AuthenticateResponse>(_localizer["AccountExist"].Value);
                }

                smsBody = passwd + "  Parolayı kullanarak giriş yapabilirsiniz.";
                _smsService.SendSMS(account.UserName, smsBody);

                return new SuccessResult(_localizer["RegisterSuccess"].Value);
            }
            catch (Exception ex)
            {
                LogHelper.doLog("ERROR: SMS Registration "  + ex.ToString());
                return new ErrorResult(_localizer["SystemError"].Value);
            }
            
        }

        /// <summary>
        /// Returns true when any refresh-token row carries this exact value, whether or not it is
        /// still active and whichever account owns it.
        /// </summary>
        public bool OwnsToken(string token)
        {
            var refreshToken = _context.RefreshTokens.SingleOrDefault(x => x.Token == token);
            if (refreshToken != null)
            {
                return true;
            } else
            {
                return false;
            }
            
        }

        /// <summary>
        /// Rotates a refresh token: the presented token is marked revoked and points to its
        /// successor, a new 7-day token is issued for the same account, stale tokens are pruned,
        /// and a fresh JWT is returned with the new refresh token.
        /// </summary>
        public IDataResult<AuthenticateResponse> RefreshToken(string token, string ipAddress)
        {
            // getRefreshToken returns (null, null) both for an unknown token and for one that is
            // no longer active, so both cases give the same not-found message.
            var (refreshToken, account) = getRefreshToken(token);

            if (refreshToken == null || account == null)
            {
                return new ErrorDataResult<AuthenticateResponse>(_localizer["ResfreshTokenNotFound"].Value);
            }
                

            // replace old refresh token with a new one and save
            var newRefreshToken = generateRefreshToken(ipAddress);
            // Revoking the old token before the save means that presenting it again fails the
            // IsActive check in getRefreshToken.
            refreshToken.Revoked = DateTime.UtcNow;
            refreshToken.RevokedByIp = ipAddress;
            refreshToken.ReplacedByToken = newRefreshToken.Token;
            newRefreshToken.AccountId = account.Id;

            // save new refresh token
            _context.RefreshTokens.Add(newRefreshToken);

            // remove old refresh tokens from account
            removeOldRefreshTokens(account);

            // The revocation, the new token and the pruning are committed in one save before the
            // JWT is built from the account.
            _context.Update(account);
            _context.SaveChanges();
            // generate new jwt
            var jwtToken = generateJwtToken(account);

            // The response carries the new refresh token, so the caller must replace the one it
            // holds.
            var Res = _mapper.Map<AuthenticateResponse>(account);
            Res.JwtToken = jwtToken;
            Res.RefreshToken = newRefreshToken.Token; 
            if (_appSettings.ShowAccountIdInResponse == "0")
            {
                Res.Id = 0;
            }
            return new SuccessDataResult<AuthenticateResponse>(Res, _localizer["Success"].Value);
        }

        /// <summary>
        /// Marks one active refresh token as revoked without issuing a replacement; JWTs already
        /// issued are not touched and stay valid until they expire.
        /// </summary>
        public IResult RevokeToken(string token, string ipAddress)
        {
            // Unknown and already-inactive tokens both lead to the InvalidToken result.
            var (refreshToken, account) = getRefreshToken(token);

            if (refreshToken == null || account == null)
            {
                return new ErrorResult(_localizer["InvalidToken"].Value);
            }
                

            // revoke token and save
            refreshToken.Revoked = DateTime.UtcNow;
            // The account is passed to Update, but the change that matters is on the tracked
            // refresh token, which SaveChanges writes along with it.
            refreshToken.RevokedByIp = ipAddress;
            _context.Update(account);
            _context.SaveChanges();

            return new SuccessResult(_localizer["TokenRevoked"].Value);
        }

        /// <summary>
        /// Starts a password reset for a phone-number username, and then, in the same call, passes
        /// the fresh reset code straight to ValidateResetToken, which replaces the password and
        /// texts the new one.
        /// </summary>
        public IResult ForgotPassword(ForgotPasswordRequest model, string baseUri)
        {

            try {
                // This path always applies the phone-number format check, whatever RegisterWith
                // says.
                if (!IsValidNumber(model.UserName))
                {
                    return new ErrorResult(_localizer["UsernameError"].Value);
                }


                var account = _context.Accounts.SingleOrDefault(x => x.UserName == model.UserName);


                LogHelper.doLog("FORGOT PASS : " + model.UserName);
                if (account == null) return new ErrorResult(_localizer["AccountNotFound"].Value);
                // A pending code within its 10-minute window blocks a new request; a null expiry
                // compares as false, so the request goes on. Codes from SendDeleteSms use the same
                // fields and so also block this path while they are valid.
                if (account.ResetTokenExpires > DateTime.Now)
                {
                    return new ErrorResult(_localizer["PasswordSuspend"].Value);
                }
                // create reset token that expires after 10 mins
                string resetToken = randomTokenString(3);
                // The account is saved with this code and expiry before validation, which reads
                // the account again by username.
                account.ResetToken = resetToken;
                // Expiry uses local time, and the reset and delete checks that read it compare
                // against DateTime.Now as well.
                account.ResetTokenExpires = DateTime.Now.AddMinutes(10);
                account.UnsuccessfullLoginCount = 0;
                account.LastAttempt = DateTime.Now;
                _context.Accounts.Update(account);
                _context.SaveChanges();

                // ValidateResetToken clears both ResetToken and ResetTokenExpires on success, so a
                // successful call leaves no pending code behind.
                return ValidateResetToken(model.UserName, resetToken);
            } catch (Exception ex)
            {
                LogHelper.doLog("ERROR FORGOT PASS : " + ex.ToString());
                return new ErrorResult(_localizer["SystemError"].Value);
            }

        }


        /// <summary>
        /// Checks that the username is well-formed, the account exists, the code has not expired
        /// and matches, then sets a new random 12-hex-character password, clears the code and the
        /// lockout counter, saves, and texts the new password.
        /// </summary>
        public IResult ValidateResetToken(string username, string resetToken)
        {
            try
            {
                if (!IsValidNumber(username))
                {
                    return new ErrorResult(_localizer["UsernameError"].Value);
                }


                var account = _context.Accounts.SingleOrDefault(x => x.UserName == username);

                LogHelper.doLog("FORGOT PASS : " + username);
                if (account == null) return new ErrorResult(_localizer["AccountNotFound"].Value);

                // A null expiry compares as false, so a missing expiry passes this check and only
                // the code comparison below decides.
                if (account.ResetTokenExpires < DateTime.Now)
                {
                    return new ErrorResult(_localizer["ResetTokenExpires"].Value);
                }
                // An exact, case-sensitive string match; generated codes are uppercase hex, so a
                // lowercase entry fails.
                if (account.ResetToken != resetToken)
                {
                    return new ErrorResult(_localizer["WrongResetToken"].Value);
                }

                // The new password replaces the old one before the SMS is sent, so if sending
                // fails the user has neither the old password nor the new one.
                string newPasswd = randomTokenString(6);

                // Clearing the code makes it one-time use: a second call with the same code fails
                // the comparison.
                account.ResetToken = null;
                account.ResetTokenExpires = null;
                account.PasswordHash = Crypto.ComputeSha256Hash(newPasswd);
                account.UnsuccessfullLoginCount = 0;
                account.LastAttempt = DateTime.Now;
                _context.Accounts.Update(account);
                _context.SaveChanges();

                var tokenMessage = newPasswd + "  Parolayı kullanarak giriş yapabilirsiniz.";
                // The result only reflects whether the SMS was sent; the password change is
                // already saved in both cases.
                if (_smsService.SendSMS(account.UserName, tokenMessage))
                {
                    return new SuccessResult(_localizer["SmsSend"].Value);
                }
                else
                {
                    return new ErrorResult(_localizer["SmsSendError"].Value);
                }



            } catch (Exception ex)
            {
                LogHelper.doLog("ERROR FORGOT PASS : " + ex.ToString());
                return new ErrorResult(_localizer["SystemError"].Value);
            }
        }

        /// <summary>
        /// Looks the account up by numeric key; no SaveChanges follows here, so zeroing Id below
        /// affects only the entity in memory and the mapped response.
        /// </summary>
        public IDataResult<AccountResponse> GetById(int id)
        {
            var account = getAccount(id);
            if (account == null)
            {
                return new ErrorDataResult<AccountResponse>(_localizer["AccountNotFound"].Value);
            }
            // Id is set on the entity before mapping, so the AccountResponse is built with Id 0.
            if (_appSettings.ShowAccountIdInResponse == "0")
            {
                account.Id = 0;
            }
            var Res =_mapper.Map<AccountResponse>(account);
            return new SuccessDataResult<AccountResponse>(Res, _localizer["Success"].Value);
        }

        /// <summary>
        /// Same as GetById but keyed on UserGuid, with errors caught, logged and returned as
        /// SystemError.
        /// </summary>
        public IDataResult<AccountResponse> GetByGuid(Guid guid)
        {
            try
            {
                var account = getAccountByGuid(guid);
                if (account == null)
                {
                    return new ErrorDataResult<AccountResponse>(_localizer["AccountNotFound"].Value);
                }
                if (_appSettings.ShowAccountIdInResponse == "0")
                {
                    account.Id = 0;
                }
                var Res = _mapper.Map<AccountResponse>(account);

                return new SuccessDataResult<AccountResponse>(Res, _localizer["Success"].Value);
            }
            catch (Exception ex)
            {
                LogHelper.doLog("ERROR GetByGuid : " + ex.ToString());
                return new ErrorDataResult<AccountResponse>(_localizer["SystemError"].Value);
            }
            
        }

        
        /// <summary>
        /// Creates an already verified account whose terms are accepted, with a server-generated
        /// password. It returns success with the account whether or not the SMS went out; only the
        /// message tells the two apart.
        /// </summary>
        public IDataResult<AccountResponse> Create(CreateRequest model)
        {
            try
            {
                // validate
                if (_context.Accounts.Any(x => x.UserName == model.UserName))
                {
                    return new ErrorDataResult<AccountResponse>(_localizer["AccountExist"].Value);
                }

                // The duplicate check runs before the format check, so a malformed username that
                // already exists is reported as existing.
                if (!IsValidNumber(model.UserName))
                {
                    return new ErrorDataResult<AccountResponse>(_localizer["UsernameError"].Value);
                }

                // map model to new account object
                var account = _mapper.Map<Account>(model);
                account.Created = DateTime.UtcNow;
                // Verified is set at creation, so the account can log in with the texted password
                // right away.
                account.Verified = DateTime.UtcNow;
                account.AcceptTerms = 1;
                account.UserGuid = Guid.NewGuid();
                // hash password
                string newPasswd = randomTokenString(6);
                // The SMS body below is the raw 12-character password alone, with no surrounding
                // text.
                account.PasswordHash = Crypto.ComputeSha256Hash(newPasswd);

                // save account
                _context.Accounts.Add(account);
                _context.SaveChanges();


                // The row is saved before the SMS is tried, so the account exists even when
                // sending fails.
                if (_smsService.SendSMS(account.UserName, newPasswd))
                {

                    if (_appSettings.ShowAccountIdInResponse == "0")
                    {
                        account.Id = 0;
                    }

                    return new SuccessDataResult<AccountResponse>(_mapper.Map<AccountResponse>(account), _localizer["SmsSend"].Value);
                }
                else
                {
                    if (_appSettings.ShowAccountIdInResponse == "0")
                    {
                        account.Id = 0;
                    }

                    return new SuccessDataResult<AccountResponse>(_mapper.Map<AccountResponse>(account), _localizer["SmsSendError"].Value);
                }

                
            } catch (Exception ex)
            {
                LogHelper.doLog("ERROR Create : " + ex.ToString());
                return new ErrorDataResult<AccountResponse>(_localizer["SystemError"].Value);
            }
            
        }

        /// <summary>
        /// Copies the request fields onto the existing tracked account with AutoMapper, stamps
        /// Updated, saves, and returns the mapped account.
        /// </summary>
        public IDataResult<AccountResponse> Update(Guid guid, UpdateRequest model)
        {
            var account = getAccountByGuid(guid);

            // return null if account not found
            if (account == null)
            {
                return new ErrorDataResult<AccountResponse>(_localizer["AccountNotFound"].Value);
            }

            // copy model to account and save
            _mapper.Map(model, account);
            // Set after the mapping so that any Updated value coming from the model is overwritten
            // with the server time.
            account.Updated = DateTime.UtcNow;

            // No try/catch here, so a failure in the database or in the mapping propagates to the
            // caller.
            _context.Accounts.Update(account);
            _context.SaveChanges();

            if (_appSettings.ShowAccountIdInResponse == "0")
            {
                account.Id = 0;
            }
            var Res = _mapper.Map<AccountResponse>(account);

            return new SuccessDataResult<AccountResponse>(Res, _localizer["AccountUpdate"].Value);
        }

        /// <summary>
        /// Stores the given FirebaseUUID on the account found by guid, as given, including null or
        /// empty values.
        /// </summary>
        public IDataResult<AccountResponse> UpdateFirebaseUUID(Guid guid, String firebaseUUID)
        {
            try
            {
                var account = getAccountByGuid(guid);

                // return null if account not found
                if (account == null)
                {
                    return new ErrorDataResult<AccountResponse>(_localizer["AccountNotFound"].Value);
                }

                account.FirebaseUUID = firebaseUUID;

                _context.Accounts.Update(account);
                _context.SaveChanges();


                if (_appSettings.ShowAccountIdInResponse == "0")
                {
                    account.Id = 0;
                }
                var Res = _mapper.Map<AccountResponse>(account);
                return new SuccessDataResult<AccountResponse>(Res, _localizer["AccountUpdate"].Value);
            }
            catch (Exception ex)
            {
                LogHelper.doLog("ERROR UpdateFirebaseUUID : " + ex.ToString());
                return new ErrorDataResult<AccountResponse>(_localizer["SystemError"].Value);
            }
            
        }

        /// <summary>
        /// Overwrites all three notification flags from the model at once, so a flag left at its
        /// default in the request is saved as false.
        /// </summary>
        public IDataResult<AccountResponse> UpdateNotificationSettings(Guid guid, NotificationModel model)
        {
            try
            {
                var account = getAccountByGuid(guid);

                // return null if account not found
                if (account == null)
                {
                    return new ErrorDataResult<AccountResponse>(_localizer["AccountNotFound"].Value);
                }

                account.EmailNotification = model.EmailNotification;
                account.PushNotification = model.PushNotification;
                account.SmsNotification = model.SmsNotification;

                _context.Accounts.Update(account);
                _context.SaveChanges();


                if (_appSettings.ShowAccountIdInResponse == "0")
                {
                    account.Id = 0;
                }
                var Res = _mapper.Map<AccountResponse>(account);
                return new SuccessDataResult<AccountResponse>(Res, _localizer["AccountUpdate"].Value);
            }
            catch (Exception ex)
            {
                LogHelper.doLog("ERROR UpdateFirebaseUUID : " + ex.ToString());
                return new ErrorDataResult<AccountResponse>(_localizer["SystemError"].Value);
            }

        }

        /// <summary>
        /// Completes deletion when the code matches the one stored by SendDeleteSms and has not
        /// expired. The row is kept but its username is replaced with a random value, so the old
        /// username no longer finds it and can be registered again.
        /// </summary>
        public IResult Delete(Guid guid, String token)
        {
            try
            {
                var account = getAccountByGuid(guid);


                // return null if account not found
                if (account == null)
                {
                    return new ErrorResult(_localizer["AccountNotFound"].Value);
                }

                // ResetToken and ResetTokenExpires are the same fields the password-reset flow
                // uses, so a valid reset code also passes here; a null expiry compares as false
                // and fails.
                if (account.ResetToken == token && account.ResetTokenExpires >= DateTime.Now)
                {
                    // RandomString(15) returns "XXX" plus 15 characters, 18 in all.
                    string deletedUsername = RandomString(15);

                    // The new username does not match the phone-number pattern, so methods that
                    // check the format refuse it before any lookup.
                    account.UserName = deletedUsername;
                    account.AcceptTerms = 0; // missuse of this field
                    // Kullanıcı bilgileri silinmiyor ise bu alan değiştirilmemelidir
                    // hangi bilgilerin silineceği netleşir ise, bu alanı kullanmak yerine
                    // silme durumu için özel bir alan oluşturmalıyım.
                    // ancak bu konu henüz netleşmediği için, bu alan bul amaçla kullanılmıtır

                    _context.Accounts.Update(account);
                    _context.SaveChanges();

                    return new SuccessResult(_localizer["AccountDelete"].Value);
                }
                else
                {
                    return new ErrorResult(_localizer["AccountDeleteUnsuccessfull"].Value);
                }
                
            }
            catch (Exception ex)
            {
                LogHelper.doLog("ERROR Delete : " + ex.ToString());
                return new ErrorResult(_localizer["SystemError"].Value);
            }

        }

        /// <summary>
        /// Stores a 5-character delete code with a 10-minute expiry in the reset fields, then sends
        /// it by SMS or email according to RegisterWith.
        /// </summary>
        public IResult SendDeleteSms(Guid guid)
        {
            try
            {
                var account = getAccountByGuid(guid);


                // return null if account not found
                if (account == null)
                {
                    return new ErrorResult(_localizer["AccountNotFound"].Value);
                }

                // Five characters from a 36-symbol alphabet give 36^5, or about 60 million,
                // possible codes.
                string deleteToken = GenerateDeleteToken(5);
                account.ResetToken = deleteToken;
                // Writing into the reset fields replaces any pending password-reset code and
                // blocks ForgotPassword until this expiry passes.
                account.ResetTokenExpires = DateTime.Now.AddMinutes(10);

                _context.Accounts.Update(account);
                _context.SaveChanges();

                string message = "Silme işlemini onaylamak için doğrulama kodunuz:  " + deleteToken;

                // For both channels the code goes to UserName, which holds the phone number or the
                // email address depending on the registration mode.
                if (_appSettings.RegisterWith == "phone")
                {
                    _smsService.SendSMS(account.UserName, message);
                }else if (_appSettings.RegisterWith == "email")
                {
                    _emailService.sendDeleteVerificationEmail(account.UserName, message ,_appSettings.Origin);
                }
                else
                {
                    LogHelper.doLog("REGISTER WITH NOT FOUND");
                    return new ErrorResult(_localizer["RegisterWithError"].Value);
                }

                return new SuccessResult(_localizer["DeleteSmsSend"].Value);


            }
            catch (Exception ex)
            {
                LogHelper.doLog("ERROR Delete : " + ex.ToString());
                return new ErrorResult(_localizer["SystemError"].Value);
            }
        }

        /// <summary>
        /// Returns the account's UserGuid as a string, looked up by username, with the phone-number
        /// format check applied only outside email mode.
        /// </summary>
        public IDataResult<String> GetAccountGuidByUsername(String username)
        {
            if (_appSettings.RegisterWith != "email" && !IsValidNumber(username))
            {
                return new ErrorDataResult<String>(_localizer["UsernameError"].Value);
            }

            // The helper returns null both for an unknown user and never for a found one, so null
            // here always means not found.
            var account = getAccountGuidByUsername(username);

            // return null if account not found
            if (account == null)
            {
                return new ErrorDataResult<String>(_localizer["AccountNotFound"].Value);
            }

            return new SuccessDataResult<String> (account, _localizer["Success"].Value);
        }

        /// <summary>
        /// Fetches the full account by username and returns it mapped, with the same format check
        /// and Id hiding as the other lookups.
        /// </summary>
        public IDataResult<AccountResponse> GetAccountModelByUsername(String username)
        {

            if (_appSettings.RegisterWith != "email" && !IsValidNumber(username))
            {
                return new ErrorDataResult<AccountResponse>(_localizer["UsernameError"].Value);
            }


            // FirstOrDefault, unlike the SingleOrDefault used elsewhere, does not throw when
            // duplicate usernames exist; it takes the first row.
            var account = _context.Accounts.Where(x => x.UserName == username).FirstOrDefault();

            // return null if account not found
            if (account == null)
            {
                return new ErrorDataResult<AccountResponse>(_localizer["AccountNotFound"].Value);
            }

            if (_appSettings.ShowAccountIdInResponse == "0")
            {
                account.Id = 0;
            }

            return new SuccessDataResult<AccountResponse>(_mapper.Map<AccountResponse>(account), _localizer["Success"].Value);
        }

        // helper methods
        private Account getAccount(int id)
        {
            // Find returns an entity the context already tracks without querying, and otherwise
            // queries by primary key.
            var account = _context.Accounts.Find(id);
            if (account == null) return null;
            return account;
        }

        private Account getAccountByGuid(Guid guid)
        {
            // Takes the first row if several share a guid; guids are assigned with Guid.NewGuid at
            // creation.
            var account = _context.Accounts.Where(x => x.UserGuid == guid).FirstOrDefault();
            if (account == null) return null;
            return account;
        }

        private String getAccountGuidByUsername(String username)
        {
            var account = _context.Accounts.Where(x => x.UserName == username).FirstOrDefault();
            if (account == null) return null;
            // The default Guid.ToString format gives 32 lowercase hex digits in five
            // hyphen-separated groups.
            return account.UserGuid.ToString();
        }

        private (RefreshToken, Account) getRefreshToken(string token)
        {
            // The account is found through a subquery on the token's AccountId, so an unknown
            // token gives no account and the method returns (null, null) before the token itself
            // is read.
            var account = _context.Accounts.SingleOrDefault(u => u.Id == _context.RefreshTokens.Where(t => t.Token == token).FirstOrDefault().AccountId);

            if (account == null)//bu kullanıcı varmı
                return (null, null);

            // Reaching this point means some token row with this value exists, since its AccountId
            // matched an account.
            var refreshToken = _context.RefreshTokens.SingleOrDefault(x => x.Token == token);

            // IsActive is the only gate on reuse: revoked or expired tokens make the whole pair
            // null, so callers treat them like unknown tokens.
            if (!refreshToken.IsActive)//refresh token aktifmi
                return (null, null);

            return (refreshToken, account);
        }

        /// <summary>
        /// Issues a JWT signed with HMAC-SHA256 using the configured secret, carrying only "guid"
        /// and "role" claims.
        /// </summary>
        private string generateJwtToken(Account account)
        {
            // generate token that is valid for 1 year
            var tokenHandler = new JwtSecurityTokenHandler();
            // The secret is converted with ASCII encoding, so any non-ASCII characters in it
            // become '?' bytes in the key.
            var key = Encoding.ASCII.GetBytes(_appSettings.Secret);
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[] {
                    new Claim("guid", account.UserGuid.ToString()),
                    new Claim("role", account.Role)
                    
                }),
                Expires = DateTime.UtcNow.AddYears(1),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
            };
            // The token expires one year from now in UTC; refresh-token rotation does not shorten
            // JWTs already issued.
            var token = tokenHandler.CreateToken(tokenDescriptor);
            return tokenHandler.WriteToken(token);
        }

        /// <summary>
        /// Builds an unsaved token of 16 random bytes, which is 32 hex characters, valid for 7
        /// days; the caller sets AccountId and adds it to the context.
        /// </summary>
        private RefreshToken generateRefreshToken(string ipAddress)
        {
            return new RefreshToken
            {
                Token = randomTokenString(16),
                Expires = DateTime.UtcNow.AddDays(7),
                Created = DateTime.UtcNow,
                CreatedByIp = ipAddress
            };
        }

        /// <summary>
        /// Loads all of this account's tokens into memory and marks for removal those that are
        /// inactive and whose Created plus RefreshTokenTTL days is now or past. For example, with a
        /// TTL of 2, a token revoked and created 3 days ago is removed, while one created yesterday
        /// stays. Nothing is deleted until the caller saves.
        /// </summary>
        private void removeOldRefreshTokens(Account account)
        {
            // remove old inactive refresh tokens from account
            
            _context.RefreshTokens.RemoveRange(_context.RefreshTokens.Where(m => m.AccountId == account.Id).ToList().Where(x =>
                !x.IsActive &&
                x.Created.Value.AddDays(_appSettings.RefreshTokenTTL) <= DateTime.UtcNow));
        }

        /// <summary>
        /// Fills n bytes from the cryptographic generator and returns them as 2n uppercase hex
        /// characters; for example, bytes 0A, FF, 3C become "0A-FF-3C" and then "0AFF3C".
        /// </summary>
        private string randomTokenString(int n)  // Reset Token Generation
        {
           

            using (var rngCryptoServiceProvider = new RNGCryptoServiceProvider())
            {
                var randomBytes = new byte[n];
                rngCryptoServiceProvider.GetBytes(randomBytes);
                // ToUpper keeps the case fixed, which matters because reset codes are compared
                // with exact string equality.
                return BitConverter.ToString(randomBytes).Replace("-", "").ToUpper();
            }
        }

        /// <summary>
        /// The shared, thread-safe Random instance, used only by RandomString; the other generators
        /// use RandomNumberGenerator.
        /// </summary>
        private static Random random = Random.Shared;

        /// <summary>
        /// Each of the length characters is picked on its own with RandomNumberGenerator.GetInt32,
        /// which returns 0 to 35 for this 36-character alphabet.
        /// </summary>
        public static string GenerateDeleteToken(int length)  // doğrulama kodu oluşturur
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

            // Enumerable.Repeat yields the alphabet length times, so each element of the Select
            // produces one character of the code.
            var token = new string(Enumerable.Repeat(chars, length)
              .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
            return token;
        }

        /// <summary>
        /// Builds length characters from the same 36-symbol alphabet with the shared Random and
        /// adds a fixed three-character prefix.
        /// </summary>
        public static string RandomString(int length)  //beliritlen uzunlunga random bir metin üretir.
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var token = new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
            // The prefix is added after generation, so the result is always three characters
            // longer than length.
            return "XXX" + token;
        }






        //Helpers
        public bool IsValidNumber(string s)
        {  
                // Allows an optional country code of 1 to 3 digits with an optional '+', then
                // groups of 3, 3 and 4 digits with optional separators, and an optional " x"
                // extension. "555-123-4567" and "+1 (555) 123-4567" match, while an email address
                // does not.
                const string MatchPhonePattern =
        @"^\s*(?:\+?(\d{1,3}))?[-. (]*(\d{3})[-. )]*(\d{3})[-. ]*(\d{4})(?: *x(\d+))?\s*$";

              
                // Regex.IsMatch throws ArgumentNullException for a null input, so a null username
                // raises an exception here instead of returning false.
                Regex newReg = new Regex(MatchPhonePattern);
                if(newReg.IsMatch(s))
                {
                    return true;
                }
                return false;
                
            
        }


    }


}
