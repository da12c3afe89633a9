/*
 * Stores users in a SQLite users table. Each method runs one parameterized statement through the
 * base ExecuteAsync at serializable isolation. Reads map columns by position into User, so the
 * select column order must match the reader ordinals. Every parameter is bound as DbType.String,
 * including ids, dates and integer flags.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Pritador.Fusion.Infrastructure.Domain.User;
using Pritador.Fusion.Service.Persistence.Database;

namespace Pritador.Fusion.Service.Persistence.Sqlite
{
    public class SqliteDbUserRepository : DbRepositoryBase, IUserRepository
    {
        public SqliteDbUserRepository(SqliteDbConnectionFactory connectionFactory)
           : base(connectionFactory.Connection)
        { }

        /// <summary>
        /// Returns null when no row has this id. The six selected columns must stay in the order
        /// the mapping reads them, ordinals 0 to 5.
        /// </summary>
        public async Task<User?> GetUserAsync(Guid id, CancellationToken cancellationToken)
        {
            string cmd = """
            select 
               id, username, password_hash, flags, 
               date_created, date_last_modified
            from users
            where
                id = @id
            """;

            // The flags column is read as an integer and cast straight to UserFlags, so unknown
            // bits survive the cast.
            IList<User> result = await ExecuteAsync(ctx =>
                ctx.Command(cmd)
                   .Parameter("@id", id, DbType.String)
                   .Query(reader => new User
                   {
                       Id = reader.GetGuid(0),
                       Username = reader.GetString(1),
                       PasswordHash = reader.GetString(2),
                       Flags = (UserFlags)reader.GetInt32(3),
                       DateCreated = reader.GetDateTime(4),
                       DateModified = reader.GetDateTime(5),
                   }),
                   System.Data.IsolationLevel.Serializable, cancellationToken);

            // FirstOrDefault gives null for zero rows, and the first row if several match.
            return result.FirstOrDefault();
        }

        /// <summary>
        /// Returns every user, or an empty array when the table has no rows.
        /// </summary>
        public async Task<User[]> GetAllUsersAsync(CancellationToken cancellationToken)
        {
            string cmd = """
            select 
               id, username, password_hash, flags, 
               date_created, date_last_modified
            from users
            """;

            // ToArray runs inside the action, so rows are fully read before ExecuteAsync
            // completes.
            return await ExecuteAsync(ctx =>
                ctx.Command(cmd)
                   .Query(reader => new User
                   {
                       Id = reader.GetGuid(0),
                       Username = reader.GetString(1),
                       PasswordHash = reader.GetString(2),
                       Flags = (UserFlags)reader.GetInt32(3),
                       DateCreated = reader.GetDateTime(4),
                       DateModified = reader.GetDateTime(5),
                   })
                   .ToArray(),
                   System.Data.IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Writes every column, including the password hash. Flags are stored as the enum's integer
        /// value.
        /// </summary>
        public async Task CreateUserAsync(User user, CancellationToken cancellationToken)
        {
            await ExecuteAsync(ctx =>
                ctx.Command("""
                insert into users (id, username, password_hash, date_created, date_last_modified, flags)
                values (@id, @username, @passwordHash, @dateCreated, @dateModified, @flags)
                """)
                .Parameter("@id", user.Id, DbType.String)
                .Parameter("@username", user.Username, DbType.String)
                .Parameter("@passwordHash", user.PasswordHash, DbType.String)
                .Parameter("@dateCreated", user.DateCreated, DbType.String)
                .Parameter("@dateModified", user.DateModified, DbType.String)
                .Parameter("@flags", (int)user.Flags, DbType.String)
                .ExecuteNonQuery(),
                   System.Data.IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Changes only username, last-modified date and flags. The password hash and creation date
        /// stay as stored, and password changes go through ChangePasswordAsync. If no row has this
        /// id, nothing changes and no error is raised here.
        /// </summary>
        public async Task UpdateUserAsync(User user, CancellationToken cancellationToken)
        {
            await ExecuteAsync(ctx =>
                ctx.Command("""
                update users
                set 
                    username = @username,
                    date_last_modified = @dateModified,
                    flags = @flags
                where
                    id = @id
                """)
                .Parameter("@id", user.Id, DbType.String)
                .Parameter("@username", user.Username, DbType.String)
                .Parameter("@dateModified", user.DateModified, DbType.String)
                .Parameter("@flags", (int)user.Flags, DbType.String)
                .ExecuteNonQuery(),
                   System.Data.IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Deleting an id that does not exist affects zero rows without error.
        /// </summary>
        public async Task DeleteUserAsync(Guid id, CancellationToken cancellationToken)
        {
            await ExecuteAsync(ctx =>
                ctx.Command("""
                delete from users
                where id = @id
                """)
                .Parameter("@id", id, DbType.String)
                .ExecuteNonQuery(),
                   System.Data.IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Sets only password_hash; date_last_modified is left unchanged by this statement.
        /// </summary>
        public async Task ChangePasswordAsync(Guid id, string passwordHash, CancellationToken cancellationToken)
        {
            await ExecuteAsync(ctx =>
                ctx.Command("""
                update users
                set password_hash = @password_hash
                where id = @id
                """)
                .Parameter("@id", id, DbType.String)
                .Parameter("@password_hash", passwordHash, DbType.String)
                .ExecuteNonQuery(), 
                   System.Data.IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Matches the username with SQL equality. Returns null when nothing matches, and the first
        /// row when several do.
        /// </summary>
        public async Task<User?> FindUserByUsernameAsync(string username, CancellationToken cancellationToken)
        {
            string cmd = """
            select 
                id, username, password_hash, flags,
                date_created, date_last_modified
            from users
            where username = @username
            """;

            IList<User> result = await ExecuteAsync(ctx =>
                ctx.Command(cmd)
                   .Parameter("@username", username, DbType.String)
                   .Query(reader => new User
                   {
                       Id = reader.GetGuid(0),
                       Username = reader.GetString(1),
                       PasswordHash = reader.GetString(2),
                       Flags = (UserFlags)reader.GetInt32(3),
                       DateCreated = reader.GetDateTime(4),
                       DateModified = reader.GetDateTime(5),
                   }),
                   System.Data.IsolationLevel.Serializable, cancellationToken);

            return result.FirstOrDefault();
        }

        /// <summary>
        /// Returns users whose stored flags share any bit with the argument. With stored flags 5
        /// (binary 101), querying 4 gives 5 &amp; 4 = 4, which matches. Querying 2 gives 0, which
        /// is excluded. Passing zero matches nobody. The password hash is not selected, so it stays
        /// unset, and the later ordinals shift down by one: flags at 2, dates at 3 and 4.
        /// </summary>
        public async Task<User[]> FindUsersByFlagsAsync(UserFlags flags, CancellationToken cancellationToken)
        {
            string cmd = """
            select 
                id, username, flags,
                date_created, date_last_modified
            from users
            where (flags & @flags) != 0
            """;

            // The list is copied to an array after the awaited call returns.
            return (await ExecuteAsync(ctx =>
                ctx.Command(cmd)
                   .Parameter("@flags", (int)flags, DbType.String)
                   .Query(reader => new User
                   {
                       Id = reader.GetGuid(0),
                       Username = reader.GetString(1),
                       Flags = (UserFlags)reader.GetInt32(2),
                       DateCreated = reader.GetDateTime(3),
                       DateModified = reader.GetDateTime(4),
                   }),
                   System.Data.IsolationLevel.Serializable, cancellationToken)).ToArray();
        }
    }
}
