/*
 * Checks FTP logins against the authentication mode fixed at construction. Anonymous mode accepts
 * any login and builds a user named "anonymous". Explicit mode looks the name up in the supplied
 * user collection, ignoring case, and requires an exact password match. Internal mode and any mode
 * not listed reject every login. All checks finish synchronously and return completed tasks, and
 * logging out does nothing.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;

namespace Pritador.Fusion.Pipeline.Standard.Ftp
{
    public class FtpServerMembershipProvider : IMembershipProviderAsync
    {
        private FtpAuthenticationMode _authMode;
        /// <summary>
        /// Defaults to null and is read only by Explicit mode, so that mode needs a collection to
        /// be supplied.
        /// </summary>
        private System.Collections.Generic.ICollection<FtpUser> _users;

        public FtpServerMembershipProvider(FtpAuthenticationMode authMode, System.Collections.Generic.ICollection<FtpUser> users = null)
        {
            _authMode = authMode;
            _users = users;
        }

        public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
        {
            Task<MemberValidationResult> result;
            // Any enum value outside the three cases falls to default and gets InvalidLogin.
            switch (_authMode)
            {
                case FtpAuthenticationMode.Anonymous:
                    result = ValidateAnonymousAsync(username, password);
                    break;

                case FtpAuthenticationMode.Internal:
                    result = ValidateInternalAsync(username, password);
                    break;

                case FtpAuthenticationMode.Explicit:
                    result = ValidateExplicitAsync(username, password);
                    break;

                default:
                    result = Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
                    break;
            }

            return result;
        }

        /// <summary>
        /// Forwards to the two-argument overload, so both entry points go through the same mode
        /// switch.
        /// </summary>
        public Task<MemberValidationResult> ValidateUserAsync(string username, string password, CancellationToken cancellationToken = default(CancellationToken))
        {
            return ValidateUserAsync(username, password);
        }

        public Task LogOutAsync(ClaimsPrincipal principal, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        private Task<MemberValidationResult> ValidateExplicitAsync(string username, string password)
        {
            // The name match uses invariant culture and ignores case, so "Admin" finds "admin",
            // and the first match wins if names repeat. The password check below uses == and is
            // ordinal and case-sensitive.
            var user = _users.FirstOrDefault(x => x.Name.Equals(username, StringComparison.InvariantCultureIgnoreCase));
            if (user != null && user.Password == password)
            {
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, user));
            }

            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
        }

        private Task<MemberValidationResult> ValidateInternalAsync(string username, string password)
        {
            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
        }

        private Task<MemberValidationResult> ValidateAnonymousAsync(string username, string password)
        {
            // Neither the password nor the user name is checked. The fixed "anonymous" goes in as
            // the first argument, the login's user name as the second, and null as the third.
            var user = new FtpUser("anonymous", username, null);
            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, user));
        }
    }
}
