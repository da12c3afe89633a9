/*
 * Registers the cryptography services: one shared RandomNumberGenerator, which EncryptOperator
 * takes in its constructor for nonces, plus the encrypt and decrypt pipeline operators under their
 * "crypto/" names.
 */
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Pipeline.Cryptography.Operators;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;

namespace Pritador.Fusion.Pipeline.Cryptography;

[Module("cryptography", "Cryptography", "Cryptography primitives for hashing, encrypting, decrypting, and authenticating data", "Pritador", "Pritador", null)]
public class CryptographyModule : BaseModule
{
    public override Task RegisterAsync(IModuleRegistrationContext context)
    {
        // Registered as a singleton instance, so anything resolving RandomNumberGenerator from
        // this container receives this same generator.
        context.Services.AddSingleton(RandomNumberGenerator.Create());

        context.RegisterPipelineOperator<DecryptOperator>("crypto/decrypt");
        context.RegisterPipelineOperator<EncryptOperator>("crypto/encrypt");

        return Task.CompletedTask;
    }
}
