/*
 * A user account record with a Guid id, login and display names, password hash, email, flags, and
 * offset-aware creation and change times. Orleans serializes members by Id, so those numbers must
 * stay stable.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.User;

[GenerateSerializer]
public class User
{
    [Id(0)]
    public Guid Id {  get; set; }

    [Id(1)]
    public string? Username {  get; set; }

    [Id(2)]
    public string? PasswordHash {  get; set; }

    [Id(3)]
    public string? DisplayName {  get; set; }

    [Id(4)]
    public string? EmailAddress {  get; set; }

    [Id(5)]
    public UserFlags Flags {  get; set; }

    [Id(6)]
    public DateTimeOffset DateCreated {  get; set; }

    [Id(7)]
    public DateTimeOffset DateModified {  get; set; }

   
}
