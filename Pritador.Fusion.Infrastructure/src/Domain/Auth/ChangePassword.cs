/*
 * Orleans-serializable request carrying a username, the current password and the new password.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Auth;

[GenerateSerializer]
public class ChangePassword
{
    [Id(0)] public required string Username { get; init; }
    [Id(1)] public required string CurrentPassword { get; init; }
    [Id(2)] public required string Password { get; init; }
}
