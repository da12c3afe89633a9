/*
 * Authenticates users by password and anonymous visitors by link, issues access tokens for both,
 * and creates the first administrator account. InitializeAsync must run once per activation. It
 * consults the system flags grain and the user repository, and when neither shows earlier setup it
 * creates an admin user with a random hashed password and records the AccountSetup flag.
 * AuthenticateAsync looks up the user, rejects missing users, disabled accounts and failed hash
 * checks with one shared error, and builds a token with a fresh random id and an expiry taken from
 * the current session timeout option. LinkAsync instead attaches a non-expiring, non-admin token
 * whose id is the link id itself.
 */
using System.Security.Cryptography;
using System.Text;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Auth;
using Pritador.Fusion.Infrastructure.Domain.User;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Security;
using Pritador.Fusion.Service.Options;
using Pritador.Fusion.Service.Persistence;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Orleans.Concurrency;

namespace Pritador.Fusion.Service.Grains;

/// <summary>
/// Represents a grain responsible for managing authentication and authorization tasks, 
/// including user and anonymous authentication flows and administrative account management.
/// </summary>
/// <remarks>
/// <para>
/// The <c>AuthGrain</c> class serves as the central component for:
/// <list type="bullet">
/// <item><description>Initializing system-level authentication, such as ensuring a default administrator account exists.</description></item>
/// <item><description>Authenticating users with provided credentials and generating secure access tokens.</description></item>
/// <item><description>Handling anonymous user authentication through public links with restricted access rights.</description></item>
/// </list>
/// </para>
/// <para>
/// The grain supports password-based login for user accounts and link-based anonymous access,
/// issuing random access tokens whose expiration follows the configured session timeout.
/// </para>
/// </remarks>
/// <example>
/// To use <c>AuthGrain</c>, typically resolved by the <c>GrainFactory</c>:
/// <code>
/// var authGrain = grainFactory.GetGrain&lt;IAuthGrain&gt;(0);
/// var accessToken = await authGrain.AuthenticateAsync("admin", "pass123");
/// </code>
/// </example>
public class AuthGrain : Orleans.Grain, Infrastructure.Grains.IAuthGrain
{
	private const string InvalidCredentialsError = "Invalid credentials";
	private const string AdminUser = "admin";
	private const string AdminUserDisplayName = "Administrator";
	private const string AdminDefaultPassword = "admin";
	private const string AnonymousUser = "anonymous";
	private const string AnonymousUserDisplayName = "Anonymous";
	private readonly IUserRepository userRepository;
	private readonly TimeProvider timeProvider;
	private readonly ILogger<AuthGrain> logger;
	private readonly IOptionsMonitor<ServiceOptions> serviceOptions;
	private readonly ILinkRepository linkRepository;
	private readonly SecretEncoder secretEncoder;
	/// <summary>
	/// Set by InitializeAsync; it keeps setup from running twice on the same activation.
	/// </summary>
	private bool IsInitialized { get; set; }

	public AuthGrain(TimeProvider timeProvider, ILogger<AuthGrain> logger, IOptionsMonitor<ServiceOptions> serviceOptions, IUserRepository userRepository,
		ILinkRepository linkRepository, SecretEncoder secretEncoder)
	{
		this.timeProvider = timeProvider;
		this.logger = logger;
		this.serviceOptions = serviceOptions;
		this.userRepository = userRepository;
		this.linkRepository = linkRepository;
		this.secretEncoder = secretEncoder;
	}

	public async Task InitializeAsync(CancellationToken cancellationToken)
	{
		// Because the flag is set in the finally block, any second call throws, even when the
		// first attempt failed partway.
		if (IsInitialized)
		{
			throw new InvalidOperationException();
		}

		try
		{
			await EnsureAdminAccountExistsAsync(cancellationToken);
		}
		finally
		{
			IsInitialized = true;
		}
	}

	public async Task<AccessToken?> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default)
	{
		logger.LogTrace("Authentication request for <{Username}>", username);

		User? userInfo = await userRepository.FindUserByUsernameAsync(username, cancellationToken);

		if (userInfo == null)
		{
			logger.LogWarning("Authentication rejected for <{Username}>: user does not exist", username);
			// All three rejections build the same error code and message, so callers cannot tell a
			// missing user from a disabled account or a wrong password; only the warning logs
			// differ.
			throw AuthenticationFailed();
		}

		if (userInfo.Flags.HasFlag(UserFlags.Disabled))
		{
			logger.LogWarning("Authentication rejected for <{Username}>: account disabled", username);
			throw AuthenticationFailed();
		}

		// A null stored hash is passed as an empty string, so Verify always receives a non-null
		// value.
		if (!secretEncoder.Verify(password, userInfo.PasswordHash ?? string.Empty))
		{
			logger.LogWarning("Authentication failed for <{Username}>: invalid credentials", username);
			throw AuthenticationFailed();
		}

		var now = timeProvider.GetUtcNow();
		// The timeout is read from the options monitor on each call, so changed settings apply to
		// the next login; with a 30-minute timeout and now at 12:00 UTC, the token expires at
		// 12:30 UTC.
		var expires = now.Add(serviceOptions.CurrentValue.Security.SessionTimeout);
		// Users without a display name are labelled Administrator in the token, whatever their
		// admin flag.
		var name = userInfo.DisplayName ?? AdminUserDisplayName;

		logger.LogTrace("Authenticated <{Username}>, Expires {Expires}", username, expires);

		// The token id is random and unrelated to the user; the Admin claim copies the user's
		// Admin flag at login time.
		AccessToken accessToken = new()
		{
			Id = GenerateToken(),
			Subject = username,
			Name = name,
			IssuedAt = now.UtcDateTime,
			ExpiresAt = expires.UtcDateTime,
			Admin = userInfo.Flags.HasFlag(UserFlags.Admin)
		};

		return accessToken;
	}

	public async Task<Link?> LinkAsync(string linkId, CancellationToken cancellationToken = default)
	{
		Link? link = await linkRepository.GetLinkByIdAsync(linkId, cancellationToken);
		if (link == null)
		{
			// An unknown link yields null rather than an error, unlike failed password logins.
			return null;
		}

		var now = timeProvider.GetUtcNow();

		// The anonymous token reuses the link id as its id and has no expiry of its own.
		AccessToken accessToken = new()
		{
			Id = linkId,
			Subject = AnonymousUser,
			Name = AnonymousUserDisplayName,
			IssuedAt = now.UtcDateTime,
			ExpiresAt = null,
			Admin = false
		};

		logger.LogTrace("Authenticated anonymous user for link <{Token}>", linkId);

		// Only the returned object carries the token; nothing here saves it.
		link.AccessToken = accessToken;

		return link;
	}

	[Authorize(Admin = true)]
	public async Task ChangePasswordAsync(ChangePassword changePassword)
	{
		User? userInfo = await userRepository.FindUserByUsernameAsync(changePassword.Username, CancellationToken.None);
		// An unknown user and a wrong current password fail alike, with code 00003.
		if (userInfo == null || !secretEncoder.Verify(changePassword.CurrentPassword, userInfo.PasswordHash ?? string.Empty))
		{
			throw new ApiExceptionBuilder()
				.Code("00003")
				.Message(InvalidCredentialsError)
				.Build();
		}

		// The new password is hashed before storage, so the repository receives only the encoded
		// form.
		string encodedPassword = secretEncoder.Encode(changePassword.Password);
		await userRepository.ChangePasswordAsync(userInfo.Id, encodedPassword, CancellationToken.None);
	}

	private async ValueTask EnsureAdminAccountExistsAsync(CancellationToken cancellationToken)
	{
		var systemFlags = GrainFactory.GetGrain<ISystemFlagsGrain>(Guid.Empty);

		// Once the AccountSetup flag is present, setup never runs again, even if no admin user
		// exists any more.
		if ((await systemFlags.FetchAsync(cancellationToken)).Value.HasFlag(SystemFlagConstants.AccountSetup))
		{
			// Ignore
			return;
		}

		var users = await userRepository.FindUsersByFlagsAsync(UserFlags.Admin, cancellationToken);
		// Any existing user with the Admin flag also skips creation, and in that case the flag is
		// left unset.
		if (users.Length != 0)
		{
			return;
		}

		logger.LogInformation("Administrator account not found. Creating administrator account.");

		var now = timeProvider.GetUtcNow();
		// A random initial password is stored hashed; the flag set afterwards stops this branch from
		// running again.
		string adminPassword = GenerateRandomTemporaryPassword(16);
		var encodedAdminPassword = secretEncoder.Encode(adminPassword);

		User user = new()
		{
			Username = AdminUser,
			DisplayName = AdminUser,
			DateCreated = now,
			DateModified = now,
			Flags = UserFlags.Admin,
			PasswordHash = encodedAdminPassword
		};
		// The hash is already set here, so CreateUserAsync keeps it and only assigns the id and
		// timestamps.
		await CreateUserAsync(user, cancellationToken);

		logger.LogWarning("Created administrator account <{AdminAccount}> with initial password {InitialPassword}; change it after first login", AdminUser, adminPassword);

		// The flag is written only after the user is stored; if creation throws, a later
		// activation retries from the start.
		await systemFlags.SetAsync(new SystemFlag(SystemFlagConstants.AccountSetup, user.Username, now.UtcDateTime).AsImmutable(), cancellationToken);
	}

	/// <summary>
	/// Assigns a fresh Guid and overwrites both timestamps with the current time, replacing any
	/// values the caller set, then returns the new id.
	/// </summary>
	private async Task<Guid> CreateUserAsync(User user, CancellationToken cancellationToken = default)
	{
		// Ensure the username is present
		if (string.IsNullOrWhiteSpace(user.Username))
		{
			throw new ApiExceptionBuilder()
				.Code("00003")
				.Message("Username is required")
				.Build();
		}

		var now = timeProvider.GetUtcNow();

		if (string.IsNullOrWhiteSpace(user.PasswordHash))
		{
			// If no password is provided, generate a temporary random password
			logger.LogTrace("Password hash is missing, generating temporary password");

			string temporaryPassword = GenerateRandomTemporaryPassword(16);
			user.PasswordHash = temporaryPassword;
		}

		user.Id = Guid.NewGuid();
		user.PasswordHash = user.PasswordHash;
		user.DateCreated = now;
		user.DateModified = now;
		await userRepository.CreateUserAsync(user, cancellationToken);

		logger.LogInformation("Created new user <{Username}>", user.Username);

		return user.Id;
	}

	private static string GenerateRandomTemporaryPassword(int length)
	{
		var stringBuilder = new StringBuilder(length);
		for (int i = 0; i < length; ++i)
		{
			// Each character is drawn uniformly from the 16 hex digits by the cryptographic
			// generator, so 16 characters carry 64 bits of randomness.
			int randomIndex = RandomNumberGenerator.GetInt32(0, "0123456789abcdef".Length);
			char newChar = "0123456789abcdef"[randomIndex];
			stringBuilder.Append(newChar);
		}

		return stringBuilder.ToString();
	}

	internal static string GenerateToken()
	{
		byte[] data = new byte[16];
		RandomNumberGenerator.Fill(data);

		// 16 random bytes encode to a 22-character URL-safe string, because the encoder drops the
		// trailing padding.
		return Base64UrlEncoder.Encode(data);
	}

	internal static ApiException AuthenticationFailed() => new ApiExceptionBuilder()
		.Code("00001")
		.Message(InvalidCredentialsError)
		.Build();
}
