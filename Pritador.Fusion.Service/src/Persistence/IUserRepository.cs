/*
 * Declares async user storage: lookup by Guid, by username or by UserFlags, listing all users,
 * create, update, delete, and a separate password change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Pritador.Fusion.Infrastructure.Domain.User;

namespace Pritador.Fusion.Service.Persistence
{
    public interface IUserRepository
    {
        Task<User> GetUserAsync(Guid id, CancellationToken cancellationToken);

        Task<User[]> GetAllUsersAsync(CancellationToken cancellationToken);

        Task CreateUserAsync(User user, CancellationToken cancellationToken);

        Task UpdateUserAsync(User user, CancellationToken cancellationToken);

        Task DeleteUserAsync(Guid id, CancellationToken cancellationToken);

        /// <summary>
        /// Takes a password hash string rather than a User, so the password is changed apart from
        /// UpdateUserAsync.
        /// </summary>
        Task ChangePasswordAsync(Guid id, string passwordHash, CancellationToken cancellationToken);

        Task<User> FindUserByUsernameAsync(string username, CancellationToken cancellationToken);

        /// <summary>
        /// Returns an array, which may hold several users that match the given UserFlags.
        /// </summary>
        Task<User[]> FindUsersByFlagsAsync(UserFlags flags, CancellationToken cancellationToken);
    }
}
