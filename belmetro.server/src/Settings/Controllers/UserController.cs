/*
 * Manages the stored user records of the file server. It creates, renames and deletes users,
 * checks and changes passwords, and edits each user's own and group-given file shares, quotas,
 * speed limits and filters. Each method that changes a record loads the whole user list through
 * FileDal.LoadUserSettings, changes the loaded objects in place and then hands that same list to
 * FileDal.SaveUserSettings, so a change lasts only if that save is reached. Password hashes enter
 * and leave a record only through StoreHash and StoredHash. Share lists carry a per-user
 * DisplayOrder that is renumbered from 1 after most share edits.
 */
using belmetro.core.Server;
using belmetro.core.Utils.Crypto;
using belmetro.server.Hosting;
using belmetro.server.Settings.DAL;
using belmetro.server.Settings.Models;
using belmetro.server.Settings.Models.GroupModels;
using belmetro.server.Settings.Models.UserModels;
using FileShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.server.Settings.Controllers
{
    public class UserController
    {
        /// <summary>The most a single own password request may bring: reading is unbounded, hashing is not.</summary>
        public const int MaxOwnPasswordLength = 256;

        /// <summary>A human readable reason a string cannot be a user name, or null if it can.
        /// User names travel in URLs, folder names and connect IDs: everything that may end in
        /// the operating system is held back here, trailing spaces and dots above all, which
        /// someone could otherwise not even touch in a file manager.</summary>
        public static string? UserNameRefusal(string? name)
        {
            // Null, empty and all-whitespace names stop here, so the later checks can use name
            // without a null test.
            if (string.IsNullOrWhiteSpace(name)) return "A user name cannot be empty";
            // Counted in UTF-16 code units: 128 characters pass and 129 are refused.
            if (name.Length > 128) return "A user name can be at most 128 characters";
            // Any control character or any of the nine listed path characters refuses the name,
            // for example "a/b" or "x:y".
            if (name.Any(char.IsControl) || name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                return $"'{name}' cannot be a user name: no slashes, colons, wildcards or control characters";
            // Trim removes all leading and trailing whitespace, so " bob" and "bob " both differ
            // from their trimmed form. "bob." is refused for its trailing dot, while "b.ob"
            // passes.
            if (name != name.Trim() || name.EndsWith('.'))
                return $"'{name}' cannot be a user name: it may not start or end with a space, or end with a dot";
            if (name == "." || name == ".." || BelmeTroServer.IsWindowsDeviceName(name))
                return $"'{name}' cannot be a user name: Windows reserves it";
            return null;
        }

        /// <summary>Creates a user the same way, whether the administration or the invitation of a
        /// group asks for it.</summary>
        public static FileServerUser CreateUser(string userName)
        {
            // The refusal text becomes the exception message, and nothing has been loaded or saved
            // at that point.
            var refusal = UserNameRefusal(userName);
            if (refusal != null) throw new InvalidOperationException(refusal);

            // The core configuration is read once per call. Its defaults for the private share,
            // quota and password policy are copied into the new record as they stand at this
            // moment.
            var coreConfig = FileServerCoreConfigurationController.LoadFileServerCoreConfiguration();
            // One timestamp serves as the created and updated date of both the user and any
            // private share, so the two match exactly.
            var now = DateTime.Now;

            var user = new FileServerUser
            {
                 Username = userName,
                 UserId = Guid.NewGuid(),
                 CreatedDate = now,
                 UpdateDate = now,
                 Firstname = string.Empty,
                 Lastname = string.Empty,
                 Email = string.Empty,
                 HasPassword = false,
                 PasswordHash = null,
                 PasswordUpdatedDate = null,
                 Salt = null,
                 AccountNotes = string.Empty,
                 FileShareList = new List<FileShare>(),

                 IsEnabled = true,
                 IsLocked = false,
                 LockReason = string.Empty,

                 HasUserShare = coreConfig.HasPrivateShareByDefault,

                 UseDefaultQuotaSettings = true,
                 HasUserShareQuota = coreConfig.HasDefaultPrivateQuotaSize,
                 QuotaGb = coreConfig.DefaultPrivateQuotaSize,

                 HasValidToDate = false,
                 ValidToDate = null,
                 UserType = "FileServerUser",

                 UseDefaultPasswordPolicy = true,
                 UserCannotChangePassword = coreConfig.UserCannotChangePassword,
                 PasswordNeverExpire = coreConfig.PasswordNeverExpire,
                 PasswordValidLengthInDays = coreConfig.PasswordValidPeriod,
                 PasswordDaysToNotifyBeforeExpire = coreConfig.NotifyBeforePasswordExpiry,

                 IsAdmin = false,

                 HasDlSpeedLimit = false,
                 HasUlSpeedLimit = false,
                 DlSpeedLimit = 10,
                 UlSpeedLimit = 10,
                 UseDefaultUlSpeedLimit = true,
                 UseDefaultDlSpeedLimit = true,
             };

            // With HasPrivateShareByDefault set, the new user starts with one private share placed
            // under the [UserShares] placeholder and named after the user. For user alice the path
            // is "[UserShares]\alice".
            if (user.HasUserShare)
            {
                FileShare privateShare = new FileShare();
                privateShare.Name = $"Share {user.FileShareList.Count}";
                privateShare.IsPrivateShare = false;
                privateShare.UserId = user.UserId;
                privateShare.ShareId = Guid.NewGuid();
                privateShare.CreatedDate = now;
                privateShare.UpdateDate = now;
                privateShare.IsPathValid = true;
                privateShare.IsPrivateShare = true;
                privateShare.Name = $"{user.Username}'s share";
                privateShare.Path = $@"[UserShares]\{user.Username}";

                //This needs to be relative to the Data Root
                user.FileShareList.Add(privateShare);
            }

            // The duplicate check runs against the freshly loaded list after the record is built.
            // Both names go through ToLower, so "Alice" and "alice" clash, and the thrown
            // exception leaves the stored list untouched.
            var userList = FileDal.LoadUserSettings();
            if (userList.Any(u => u.Username?.ToLower() == userName.ToLower()))
                throw new Exception("A user with the name " + userName + " already exists");

            // The user exists only once this save succeeds. The caller gets back the same object
            // that was added to the list.
            userList.Add(user);
            FileDal.SaveUserSettings(userList);
            return user;
        }

        /// <summary>
        /// Reports every failure in the returned UserResponse instead of throwing. Exceptions from
        /// loading or saving are caught, and their message is passed on.
        /// </summary>
        public static UserResponse RenameUser(Guid userId, string newUserName)
        {
            // UserName stays empty unless a user with this id is found and renamed, so an unknown
            // id yields a response with an empty name.
            var response = new UserResponse { UserId = userId, UserName = string.Empty };
            try
            {
                var refusal = UserNameRefusal(newUserName);
                if (refusal != null)
                {
                    response.HasError = true;
                    response.Error = refusal;
                    return response;
                }

                var userList = FileDal.LoadUserSettings();
                // The clash test covers every user, including the one being renamed, so renaming
                // "bob" to "Bob" is refused as already existing.
                if (userList.Any(u => u.Username?.ToLower() == newUserName.ToLower()))
                {
                    response.HasError = true;
                    response.Error = "User with that name already exists";
                    return response;
                }

                // Stops at the first record with the id. The list is saved afterwards whether or
                // not any record matched.
                foreach (var u in userList)
                {
                    if (u.UserId == userId)
                    {
                        u.Username = newUserName;
                        u.UpdateDate = DateTime.Now;
                        response.UserName = newUserName;
                        response.HasError = false;
                        response.Error = string.Empty;
                        break;
                    }
                }

                FileDal.SaveUserSettings(userList);
            }
            catch (Exception ex)
            {
                response.HasError = true;
                response.Error = ex.Message;
            }
            return response;
        }

        public static UserResponse DeleteUser(Guid userId)
        {
            // Error is preset to empty, so a successful response carries an empty string rather
            // than null.
            var response = new UserResponse { UserId = userId, Error = string.Empty, UserName = string.Empty };
            try
            {
                var userList = FileDal.LoadUserSettings();
                // The record is fetched before removal so that its name can still be reported once
                // it is gone from the list.
                var user = userList.FirstOrDefault(u => u.UserId == userId);
                if (user == null)
                {
                    response.HasError = true;
                    response.Error = "The user requested to be deleted does not exist";
                    return response;
                }

                // RemoveAll drops every entry carrying the id, not only the one found above.
                userList.RemoveAll(u => u.UserId == userId);
                response.UserName = user.Username;
                response.HasError = false;
                FileDal.SaveUserSettings(userList);
            }
            catch (Exception ex)
            {
                response.HasError = true;
                response.Error = ex.Message;
            }
            return response;
        }

        public static List<FileServerUser> GetAllUsers()
        {
            // Hands back the loaded records as they are, password hash and salt included.
            // GetAllUsersWithoutSecrets is the variant with those cleared.
            return FileDal.LoadUserSettings();
        }

        /// <summary>The user list as the administration may see it: everything except the stored
        /// password hash and salt, which a reader must not be able to crack.</summary>
        public static List<FileServerUser> GetAllUsersWithoutSecrets()
        {
            var userList = FileDal.LoadUserSettings();
            // The blanking happens on the loaded objects only and is not saved here.
            foreach (var user in userList)
            {
                user.PasswordHash = null;
                user.Salt = null;
            }
            return userList;
        }

        public static FileServerUser? GetUser(Guid userId)
        {
            var usersList = FileDal.LoadUserSettings();
            // Matches by UserId and returns null when no record has it.
            return usersList.FirstOrDefault(u => u.UserId == userId);
        }

        public static FileServerUser? GetUser(string username)
        {
            var usersList = FileDal.LoadUserSettings();
            // Uses an ordinal case-insensitive match, so "ALICE" finds alice. The first match
            // wins.
            return usersList.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Copies the editable profile fields onto the stored record and returns the request object
        /// itself. An unknown UserId yields a blank UserDetails, and nothing is saved.
        /// </summary>
        public static UserDetails UpdateUserDetails(UserDetails userDetails)
        {
            var usersList = FileDal.LoadUserSettings();
            var user = usersList.FirstOrDefault(u => u.UserId == userDetails.UserId);
            if (user == null) return new UserDetails();

            user.UpdateDate = DateTime.Now;
            user.Firstname = userDetails.FirstName;
            user.Lastname = userDetails.LastName;
            user.Email = userDetails.Email;
            user.IsEnabled = userDetails.IsEnabled;
            user.IsAdmin = userDetails.IsAdmin;
            user.CanOpenTerminal = userDetails.CanOpenTerminal;
            user.CanOpenLoginTerminal = userDetails.CanOpenLoginTerminal;
            // A null list leaves the stored tunnels alone. Otherwise duplicates are dropped
            // ignoring case and the first spelling is kept, so ["ssh","SSH","rdp"] becomes
            // ["ssh","rdp"].
            if (userDetails.AllowedTunnels != null)
                user.AllowedTunnels = userDetails.AllowedTunnels
                                             .Distinct(StringComparer.OrdinalIgnoreCase)
                                             .ToList();
            //null means "leave it be"
            if (userDetails.CanUseRdp is { } canUseRdp) user.CanUseRdp = canUseRdp;
            if (userDetails.CanUseVnc is { } canUseVnc) user.CanUseVnc = canUseVnc;
            // Unlike the tunnel, RDP and VNC values, these three fields are overwritten
            // unconditionally with whatever the request holds.
            user.AccountNotes = userDetails.AccountNotes;
            user.HasValidToDate = userDetails.HasValidToDate;
            user.ValidToDate = userDetails.ValidToDate;

            FileDal.SaveUserSettings(usersList);

            return userDetails;
        }

        /// <summary>
        /// Overwrites all five policy fields from the request and returns the request. An unknown
        /// UserId yields an empty policy object, and nothing is saved.
        /// </summary>
        public static UserPasswordPolicy UpdateUserPasswordPolicy(UserPasswordPolicy userPasswordPolicy)
        {
            var usersList = FileDal.LoadUserSettings();
            var user = usersList.FirstOrDefault(u => u.UserId == userPasswordPolicy.UserId);
            if (user == null) return new UserPasswordPolicy();

            user.UpdateDate = DateTime.Now;
            user.UseDefaultPasswordPolicy = userPasswordPolicy.UseDefaultPasswordPolicy;
            user.PasswordNeverExpire = userPasswordPolicy.PasswordNeverExpire;
            user.UserCannotChangePassword = userPasswordPolicy.UserCannotChangePassword;
            user.PasswordValidLengthInDays = userPasswordPolicy.PasswordValidLengthInDays;
            user.PasswordDaysToNotifyBeforeExpire = userPasswordPolicy.PasswordDaysToNotifyBeforeExpire;
            FileDal.SaveUserSettings(usersList);

            return userPasswordPolicy;
        }

        /// <summary>
        /// Sets a password on the administrator's side: no current password is asked for, and
        /// neither the strength test nor the cannot-change flag is consulted.
        /// </summary>
        public static UpdateUserPasswordResponse UpdateUserPassword(Guid userId, string password, bool userMustCangePasswordAtNextLogon)
        {
            var response = new UpdateUserPasswordResponse { UserId = userId };
            var usersList = FileDal.LoadUserSettings();
            var user = usersList.FirstOrDefault(u => u.UserId == userId);
            // The user is looked up before the password is checked, so an unknown id is reported
            // as not found even when the password is empty.
            if (user == null)
            {
                response.IsSuccess = false;
                response.Message = "User not found";
                return response;
            }

            // Null, empty and whitespace-only passwords are refused. No other content rule applies
            // here, unlike in ChangeOwnPassword.
            if (string.IsNullOrWhiteSpace(password))
            {
                response.IsSuccess = false;
                response.Message = "The password cannot be empty";
                return response;
            }

            // A fresh hash at the current iteration count replaces the hash, salt, salt size,
            // iteration count and algorithm together through StoreHash.
            StoreHash(user, PasswordHasher.HashPassword(password, PasswordHasher.CurrentIterations, 32));
            user.HasPassword = true;
            user.PasswordUpdatedDate = DateTime.Now;
            // Lets the administrator force a change at the next logon. ChangeOwnPassword clears
            // this flag once the user has made the change.
            user.MustChangePassword = userMustCangePasswordAtNextLogon;
            FileDal.SaveUserSettings(usersList);

            response.IsSuccess = true;
            response.Message = "Password updated";
            response.PasswordUpdatedDate = user.PasswordUpdatedDate;

            return response;
        }

        /// <summary>A human readable refusal, or null, for a new password the server accepts:
        /// the length and the variety the password policy asks for.</summary>
        public static string? OwnPasswordRefusal(string? password)
        {
            // Strength is decided entirely by PasswordAnalyzer.ScorePassword. The message repeats
            // the minimum length and the category count that it reports.
            var stats = PasswordAnalyzer.ScorePassword(password);
            return stats.MeetsRequirements ? null :
                $"The new password is too weak: use at least {stats.RequiredMinLength} characters, with {stats.RequiredSymbolCategories} of capitals, small letters, digits and symbols, and nothing too predictable";
        }

        /// <summary>True when the user must change the password before touching anything else.
        /// False for an unknown user.</summary>
        public static bool MustChangePassword(string username)
        {
            // For an unknown user the comparison becomes null == true, which is false.
            return GetUser(username)?.MustChangePassword == true;
        }

        /// <summary>
        /// Gives the same WrongCurrentPassword result for a wrong password and for an account
        /// ValidateUser refuses, so the answer does not tell the two apart.
        /// </summary>
        public static PasswordChange ChangeOwnPassword(string username, string? currentPassword, string? newPassword, bool admin)
        {
            // With admin true, only administrators get past this check. A successful check may
            // already rehash the stored password and save it.
            if (!ValidateUser(username, currentPassword, admin))
                return PasswordChange.WrongCurrentPassword;

            // The list is loaded again after ValidateUser, so a rehash written there is part of
            // the list saved below and is not overwritten by an older copy.
            var usersList = FileDal.LoadUserSettings();
            var user = usersList.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
            if (user == null) return PasswordChange.WrongCurrentPassword;

            // With UseDefaultPasswordPolicy set, the server-wide setting decides; otherwise the
            // user's own flag decides.
            var cannotChange = user.UseDefaultPasswordPolicy ? FileServerCoreConfigurationController.LoadFileServerCoreConfiguration().UserCannotChangePassword
                                                             : user.UserCannotChangePassword;
            // A pending forced change overrides the ban, so a user told to change the password at
            // the next logon can still do so.
            if (cannotChange && !user.MustChangePassword)
                return PasswordChange.Refused("Your password can only be changed by an administrator");

            var refusal = OwnPasswordRefusal(newPassword);
            if (refusal != null) return PasswordChange.Refused(refusal);

            // These checks come after the strength test, so an overlong password that also fails
            // the policy gets the policy message instead.
            if (newPassword!.Length > MaxOwnPasswordLength)
                return PasswordChange.Refused($"The new password can be at most {MaxOwnPasswordLength} characters");
            if (string.IsNullOrWhiteSpace(newPassword))
                return PasswordChange.Refused("The new password cannot be only spaces");
            // Compared exactly, case included, so "Secret1!" and "secret1!" count as different.
            if (newPassword == currentPassword)
                return PasswordChange.Refused("The new password must be different from the current one");
            // Compared ignoring case, so for user alice the new password "ALICE" is refused.
            if (string.Equals(newPassword, username, StringComparison.OrdinalIgnoreCase))
                return PasswordChange.Refused("The new password cannot be your user name");

            StoreHash(user, PasswordHasher.HashPassword(newPassword, PasswordHasher.CurrentIterations, 32));
            user.HasPassword = true;
            user.PasswordUpdatedDate = DateTime.Now;
            // A completed change clears the forced-change flag, so MustChangePassword reports
            // false from then on.
            user.MustChangePassword = false;
            FileDal.SaveUserSettings(usersList);
            return PasswordChange.Done;
        }

        /// <summary>
        /// Checks account state before the password. The user must exist, be enabled and unlocked,
        /// be within its validity date and have a password, and, when validateAdmin is set, be an
        /// administrator.
        /// </summary>
        public static bool ValidateUser(string username, string? password, bool validateAdmin)
        {
            // A null password is checked as an empty one, so both hasher calls below receive a
            // string.
            password ??= string.Empty;
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
            // The date test lets a user through when HasValidToDate is false or ValidToDate is
            // later than now. With HasValidToDate true and ValidToDate null, the lifted comparison
            // null <= now is false, so that user passes as well.
            var authorized = user != null
                          && user.IsEnabled
                          && !user.IsLocked
                          && (user.HasValidToDate == false || !(user.ValidToDate <= DateTime.Now))
                          && user.HasPassword
                          && (!validateAdmin || user.IsAdmin);

            //spend the deriving time of one attempt whatever the outcome, so the time taken
            //does not tell who owns an account
            if (!authorized)
            {
                PasswordHasher.SpendVerificationTime(password);
                return false;
            }

            // user is non-null here because authorized required it.
            var hash = StoredHash(user!);
            // A wrong password returns false without rehashing or saving anything.
            if (!PasswordHasher.VerifyHashedPassword(hash, password)) return false;

            //a password stored under an older parameter set is rewritten under the
            //current one, next to a successful login
            if (PasswordHasher.NeedsRehash(hash))
            {
                StoreHash(user!, PasswordHasher.HashPassword(password, PasswordHasher.CurrentIterations, 32));
                // Only this branch saves, so a login whose hash already uses the current
                // parameters writes nothing.
                FileDal.SaveUserSettings(userList);
            }
            return true;
        }

        /// <summary>The password component of a user record, or null for a user without a password of ours.</summary>
        private static PasswordHasher.PwHash? StoredHash(FileServerUser user)
        {
            // Both the salt and the hash must be present. The salt's own length is passed as the
            // salt size rather than the stored SaltSize field.
            return user.Salt != null && user.PasswordHash != null
                ? new PasswordHasher.PwHash(user.HashItterations, user.Salt.Length, user.Salt, user.PasswordHash, user.HashAlgorithm)
                : null;
        }

        // the fields of a stored hash belong together, here as everywhere they are written
        private static void StoreHash(FileServerUser user, PasswordHasher.PwHash hash)
        {
            // StoredHash reads back Salt, PasswordHash, HashItterations and HashAlgorithm from
            // these fields. Leaving one out would pair a new hash with old parameters.
            user.PasswordHash = hash.Hash;
            user.Salt = hash.Salt;
            user.SaltSize = hash.SaltSize;
            user.HashItterations = hash.Iterations;
            user.HashAlgorithm = hash.Algorithm;
        }

        public static List<FileShare> GetUserFileShares(string username)
        {
            // Returns the matched record's own list object, and a new empty list for an unknown
            // name.
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

            return user?.FileShareList ?? new List<FileShare>();
        }

        public static List<FileShare> ValidatePassword(string username, string password)
        {
            // Checks the name, enabled state, lock and validity date, then the password, and
            // returns the user's shares on success or null otherwise. Unlike ValidateUser, it has
            // no admin test and no rehash.
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
            // With HasValidToDate true and no ValidToDate, null <= now is false, so the user is
            // not rejected on that ground.
            if (user == null || !user.IsEnabled || user.IsLocked || (user.HasValidToDate && user.ValidToDate <= DateTime.Now))
            {
                //same cost as an identified user, so that the answer's time says nothing
                PasswordHasher.SpendVerificationTime(password);
                return null;
            }
            var hash = StoredHash(user);
            // A null password is compared as an empty string.
            return PasswordHasher.VerifyHashedPassword(hash, password ?? string.Empty)
                ? user.FileShareList
                : null;
        }

        public static void AddGroupShareToUsers(FileShare fs)
        {
            // The same FileShare object is appended to every user connected to its group. No
            // DisplayOrder or default flag is set here.
            var userList = FileDal.LoadUserSettings();
            foreach (var u in userList)
            {
                if (u.ConnectedGroups.Any(g => g == fs.GroupId))
                {
                    u.FileShareList.Add(fs);
                }
            }

            FileDal.SaveUserSettings(userList);
        }

        public static void DeleteGroupShareFromUsers(Guid groupId, Guid shareId)
        {
            var userList = FileDal.LoadUserSettings();
            foreach (var u in userList)
            {
                if (u.ConnectedGroups.Any(g => g == groupId))
                {
                    // Walks backwards so that RemoveAt does not shift an unvisited entry past the
                    // index. Every copy with the share id is removed.
                    for (int i = u.FileShareList.Count - 1; i >= 0; i--)
                    {
                        if (u.FileShareList[i].ShareId == shareId)
                        {
                            u.FileShareList.RemoveAt(i);
                        }
                    }
                }
            }

            FileDal.SaveUserSettings(userList);
        }

        public static void DeleteGroupFromUsers(Guid groupId)
        {
            // Removes the group id and every share tagged with the group from all users.
            // DisplayOrder and the default flags are left as they are.
            var userList = FileDal.LoadUserSettings();
            foreach (var u in userList)
            {
                // The break means only the first occurrence of the group id in a user's list is
                // removed.
                for (int i = u.ConnectedGroups.Count - 1; i >= 0; i--)
                {
                    if (u.ConnectedGroups[i] == groupId)
                    {
                        u.UpdateDate = DateTime.Now;
                        u.ConnectedGroups.RemoveAt(i);
                        break;
                    }
                }

                // Runs for every user, connected or not, and drops every share whose GroupId
                // matches.
                for (int i = u.FileShareList.Count - 1; i >= 0; i--)
                {
                    if (u.FileShareList[i].GroupId == groupId)
                    {
                        u.FileShareList.RemoveAt(i);
                    }
                }
            }

            FileDal.SaveUserSettings(userList);
        }

        public static void UpdateGroupShareForUsers(FileShare fs)
        {
            // Pushes the path, description, path validity, read-only flag and name of a group
            // share to each connected user's copy. Per-user fields such as IsDefault and
            // DisplayOrder stay as they were.
            var userList = FileDal.LoadUserSettings();
            foreach (var u in userList)
            {
                if (u.ConnectedGroups.Any(g => g == fs.GroupId))
                {
                    foreach (var share in u.FileShareList)
                    {
                        if (share.ShareId == fs.ShareId)
                        {
                            share.Path = fs.Path;
                            share.Description = fs.Description;
                            share.IsPathValid = fs.IsPathValid;
                            share.IsReadOnly = fs.IsReadOnly;
                            share.Name = fs.Name;
                        }
                    }
                }
            }

            FileDal.SaveUserSettings(userList);
        }

        public static CreateUserShareResponse CreateUserShare(Guid userId, bool isPrivateShare)
        {
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => u.UserId == userId);
            // Returns null for an unknown user. Otherwise the new share goes last and becomes the
            // default only if the list was empty before.
            if (user == null) return null;

            var now = DateTime.Now;
            user.UpdateDate = now;
            FileShare share = new FileShare();
            // The number is the count before adding, so a user with two shares gets "Share 2".
            share.Name = $"Share {user.FileShareList.Count}";
            share.IsPrivateShare = false;
            share.UserId = userId;
            share.ShareId = Guid.NewGuid();

            // Only a private share gets dates, a valid-path flag and the [UserShares] path. A
            // plain share starts with just a name, an owner and an id.
            if (isPrivateShare)
            {
                user.HasUserShare = true;
                share.CreatedDate = now;
                share.UpdateDate = now;
                share.IsPathValid = true;
                share.IsPrivateShare = true;
                share.Name = $"{user.Username}'s share";
                share.Path = $@"[UserShares]\{user.Username}";
            }

            share.IsDefault = user.FileShareList.Count == 0;

            user.FileShareList.Add(share);

            // Renumbers the whole list from 1, so three shares get 1, 2 and 3.
            for (int i = 0; i < user.FileShareList.Count; i++)
                user.FileShareList[i].DisplayOrder = i + 1;

            FileDal.SaveUserSettings(userList);
            return new CreateUserShareResponse { UserId = userId, UserShare = share, IsSuccess = true, ErrorMessage = string.Empty };
        }

        public static void DeleteUserShare(Guid userId, Guid shareId)
        {
            // Deletes one of the user's own shares by id. Group shares are not removed here,
            // because the GroupId must be Guid.Empty.
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => u.UserId == userId);
            if (user == null) return;

            user.UpdateDate = DateTime.Now;
            for (int i = 0; i < user.FileShareList.Count; i++)
            {
                if (user.FileShareList[i].ShareId == shareId && user.FileShareList[i].GroupId == Guid.Empty)
                {
                    // Removing the private share clears HasUserShare, so the record no longer
                    // claims to have one.
                    if (user.FileShareList[i].IsPrivateShare) user.HasUserShare = false;

                    user.FileShareList.RemoveAt(i);
                    break;
                }
            }

            // If the removed share was the default, the first remaining share takes over. An
            // emptied list has no default.
            if (!user.FileShareList.Any(d => d.IsDefault) && user.FileShareList.Count > 0)
            {
                user.FileShareList[0].IsDefault = true;
            }

            for (int i = 0; i < user.FileShareList.Count; i++)
                user.FileShareList[i].DisplayOrder = i + 1;

            FileDal.SaveUserSettings(userList);
        }

        public static void UpdateUserShare(FileShare fileShare)
        {
            // ShareRootGuard.Check runs before anything is loaded, so if it throws nothing is
            // changed. The owner is found through fileShare.UserId, and only own shares with an
            // empty GroupId are updated.
            ShareRootGuard.Check(fileShare);
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => u.UserId == fileShare.UserId);
            if (user == null) return;

            user.UpdateDate = DateTime.Now;
            for (int i = 0; i < user.FileShareList.Count; i++)
            {
                if (user.FileShareList[i].ShareId == fileShare.ShareId && user.FileShareList[i].GroupId == Guid.Empty)
                {
                    user.FileShareList[i].UpdateDate = DateTime.Now;
                    user.FileShareList[i].Description = fileShare.Description;
                    // IsDefault is copied as sent, and the other shares' flags are not touched,
                    // unlike in UpdateDefaultUserShare.
                    user.FileShareList[i].IsDefault = fileShare.IsDefault;
                    user.FileShareList[i].IsPrivateShare = fileShare.IsPrivateShare;
                    user.FileShareList[i].Name = fileShare.Name;
                    user.FileShareList[i].IsReadOnly = fileShare.IsReadOnly;
                    user.FileShareList[i].Path = fileShare.Path;
                    user.FileShareList[i].IsPathValid = fileShare.IsPathValid;
                    break;
                }
            }

            FileDal.SaveUserSettings(userList);
        }

        public static void UpdateReorderFileShare(ReorderUserShare reorderRequest)
        {
            // A share is moved only when both indexes lie inside the list, differ, and the share
            // at FromIndex has the expected id. Otherwise the list is only renumbered.
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => u.UserId == reorderRequest.UserId);
            if (user == null) return;

            //Crazy big check because I wanted to be sure!
            if (reorderRequest.FromIndex >= 0 &&
                        reorderRequest.FromIndex < user.FileShareList.Count &&
                        reorderRequest.ToIndex >= 0 &&
                        reorderRequest.ToIndex < user.FileShareList.Count &&
                        reorderRequest.FromIndex != reorderRequest.ToIndex &&
                        user.FileShareList[reorderRequest.FromIndex].ShareId == reorderRequest.ShareId)
            {
                // With [A,B,C], FromIndex 0 and ToIndex 2, removing A leaves [B,C], inserting at 2
                // gives [B,C,A], and the renumbering gives 1, 2 and 3.
                var share = user.FileShareList[reorderRequest.FromIndex];
                user.FileShareList.RemoveAt(reorderRequest.FromIndex);
                user.FileShareList.Insert(reorderRequest.ToIndex, share);
            }

            for (int i = 0; i < user.FileShareList.Count; i++)
                user.FileShareList[i].DisplayOrder = i + 1;

            FileDal.SaveUserSettings(userList);
        }

        public static void UpdateDefaultUserShare(Guid userId, Guid shareId)
        {
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => u.UserId == userId);
            if (user == null) return;

            user.UpdateDate = DateTime.Now;
            for (int i = 0; i < user.FileShareList.Count; i++)
            {
                // A match must be one of the user's own shares. Every other share, group shares
                // included, loses the flag, so an id that matches nothing or only a group share
                // leaves the user with no default.
                if (user.FileShareList[i].ShareId == shareId && user.FileShareList[i].GroupId == Guid.Empty)
                {
                    user.FileShareList[i].IsDefault = true;
                }
                else
                {
                    user.FileShareList[i].IsDefault = false;
                }
            }
            FileDal.SaveUserSettings(userList);
        }

        public static void UpdateUserQuotaSettings(UserQuotaSettings userQuotaSettings)
        {
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => u.UserId == userQuotaSettings.UserId);
            if (user == null) return;

            // The three quota fields are copied exactly as sent.
            user.UseDefaultQuotaSettings = userQuotaSettings.UseDefaultQuotaSettings;
            user.HasUserShareQuota = userQuotaSettings.HasUserShareQuota;
            user.QuotaGb = userQuotaSettings.QuotaGb;

            user.UpdateDate = DateTime.Now;
            FileDal.SaveUserSettings(userList);
        }

        public static void UpdateUserSpeedSettings(UserSpeedLimitSettings userSpeedLimitSettings)
        {
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => u.UserId == userSpeedLimitSettings.UserId);
            if (user == null) return;

            // The six speed fields are copied exactly as sent, download and upload separately.
            user.UseDefaultDlSpeedLimit = userSpeedLimitSettings.UseDefaultDlSpeedLimit;
            user.HasDlSpeedLimit = userSpeedLimitSettings.HasDlSpeedLimit;
            user.DlSpeedLimit = userSpeedLimitSettings.DlSpeedLimit;
            user.UseDefaultUlSpeedLimit = userSpeedLimitSettings.UseDefaultUlSpeedLimit;
            user.HasUlSpeedLimit = userSpeedLimitSettings.HasUlSpeedLimit;
            user.UlSpeedLimit = userSpeedLimitSettings.UlSpeedLimit;

            user.UpdateDate = DateTime.Now;
            FileDal.SaveUserSettings(userList);
        }

        public static void UpdateUserIpFilters(Guid userId, List<IpFilter> filters)
        {
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => u.UserId == userId);
            if (user == null) return;

            // A null filter list is stored as an empty list, so this path never leaves
            // IpFilterList null.
            user.IpFilterList = filters ?? new List<IpFilter>();

            user.UpdateDate = DateTime.Now;
            FileDal.SaveUserSettings(userList);
        }

        public static void UnlockUser(Guid userId)
        {
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => u.UserId == userId);
            if (user == null) return;

            // Clears only the lock and its reason. The password and every other field stay as they
            // were.
            user.IsLocked = false;
            user.LockReason = string.Empty;

            user.UpdateDate = DateTime.Now;
            FileDal.SaveUserSettings(userList);
        }

        //removes the shares made by the group and unassigns the user from the
        //group list
        public static bool DisconnectUserFromGroup(Guid userId, Guid groupId)
        {
            var userList = FileDal.LoadUserSettings();
            var user = userList.FirstOrDefault(u => u.UserId == userId);
            if (user == null) return false;

            var updateUserList = false;

            // Only the first matching group entry is removed, after which the loop breaks.
            for (int i = 0; i < user.ConnectedGroups.Count; i++)
            {
                if (user.ConnectedGroups[i] == groupId)
                {
                    user.UpdateDate = DateTime.Now;
                    user.ConnectedGroups.RemoveAt(i);
                    updateUserList = true;

                    // Walks backwards so that removal does not skip entries.
                    for (int j = user.FileShareList.Count - 1; j >= 0; j--)
                    {
                        if (user.FileShareList[j].GroupId == groupId)
                        {
                            user.FileShareList.RemoveAt(j);
                        }
                    }

                    for (int j = 0; j < user.FileShareList.Count; j++)
                        user.FileShareList[j].DisplayOrder = j + 1;

                    break;
                }
            }

            // The default is restored even when the group was not connected, but it is saved only
            // if the group was found.
            if (!user.FileShareList.Any(d => d.IsDefault) && user.FileShareList.Count > 0)
            {
                user.FileShareList[0].IsDefault = true;
            }

            //nothing changed, so nothing is written for these users
            if (updateUserList) FileDal.SaveUserSettings(userList);
            // True only when the user was connected to the group and the list was saved.
            return updateUserList;
        }

        public static void ConnectGroupsToUsers(List<Guid> userIds, List<Guid> groupIds)
        {
            // Connects each existing user in userIds to each existing group in groupIds, copying a
            // group's shares into the user's list once for each newly connected group.
            var userList = FileDal.LoadUserSettings();
            // The joins keep only ids that exist, so an unknown id drops out. A repeated group id
            // yields the group twice, and the Contains test below turns that into a single
            // connection.
            var groupList = FileDal.LoadGroupsSettings().Join(groupIds, g => g.GroupId, gId => gId, (g, gId) => g).ToList();

            var users = userList.Join(userIds, u => u.UserId, uId => uId, (u, uId) => u).ToList();
            foreach (var user in users)
            {
                foreach (var group in groupList)
                {
                    // A group that is already connected is skipped, so its shares are not copied a
                    // second time.
                    if (!user.ConnectedGroups.Contains(group.GroupId))
                    {
                        user.UpdateDate = DateTime.Now;
                        user.ConnectedGroups.Add(group.GroupId);
                        foreach (var groupShare in group.GroupShares)
                        {
                            // Each user gets its own copy, as the default flag and order are per user.
                            var pathShare = new FileShare { UserId = groupShare.UserId };
                            pathShare.Copy(groupShare);
                            //first share here and it's the only share. Make it the default
                            if (user.FileShareList.Count == 0)
                                pathShare.IsDefault = true;

                            user.FileShareList.Add(pathShare);
                        }
                    }
                }

                // Renumbered for every listed user, even when nothing was added.
                for (int i = 0; i < user.FileShareList.Count; i++)
                    user.FileShareList[i].DisplayOrder = i + 1;
            }

            FileDal.SaveUserSettings(userList);
        }

        public static byte[] LoadPicture(Guid userId)
        {
            // Thin pass-throughs to FileDal for user and share pictures. They do not look up
            // whether the user or share exists.
            return FileDal.LoadUserPicture(userId);
        }
        public static void SavePicture(Guid userId, byte[] picture)
        {
            FileDal.SaveUserPicture(userId, picture);
        }

        public static void SaveSharePicture(Guid shareId, byte[] picture)
        {
            FileDal.SaveSharePicture(shareId, picture);
        }

        public static byte[] LoadSharePicture(Guid shareId)
        {
            return FileDal.LoadSharePicture(shareId);
        }
    }
}
