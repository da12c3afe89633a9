/*
 * Performs first-run installation. It generates a CA and server certificate chain on disk, builds
 * cluster and web host options from the submitted InstallConfiguration, migrates the SQLite
 * database, creates an administrator account and optionally activates a license through a grain.
 * InstallAsync runs these steps in a fixed order. Most steps record failures in a shared
 * InstallContext rather than throwing, so later steps still run. Only when no errors were
 * collected are cluster.json and api.json written and a host restart requested; if writing fails,
 * both files are removed again. The web host options reference the certificate store file and
 * password produced by the certificate step.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Orleans;
using Polly;
using Pritador.Cryptography.X509;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Auth;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Domain.System;
using Pritador.Fusion.Infrastructure.Domain.User;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Security;
using Pritador.Fusion.Service.Options;
using Pritador.Fusion.Service.Persistence.Sqlite;

namespace Pritador.Fusion.Service.Services;

public class InstallService
{
    private IGrainFactory _grainFactory;
    private IHostLifetime _hostLifetime;
    private IHostApplicationLifetime _hostApplicationLifetime;
    private IOptionsMonitor<ServiceOptions> _options;
    private ILogger<InstallService> _logger;
    private SecretEncoder _secretEncoder;
    private TimeProvider _timeProvider;

    /// <summary>
    /// HTTPS port of the single Kestrel endpoint, also used for the redirect URI returned after a
    /// successful install.
    /// </summary>
    private const int DefaultFrontendPort = 9206;
    private const string DefaultCommonName = "Fusion";
    /// <summary>
    /// Subfolder of the data directory that receives every generated certificate and key file.
    /// </summary>
    private const string DefaultCertificatePath = "x-cert";

    private const string DefaultCertificateStoreFriendlyName = "Pritador ICS360 Fusion";
    private const string DefaultServerCertificateStore = "Fusion.pfx";
    private const string DefaultServerCertificate = "Fusion.pem";
    private const string DefaultServerPrivateKey = "Fusion.key";
    private const string DefaultCaCertificate = "FusionCa.pem";
    private const string DefaultCaPrivateKey = "FusionCa.key";

    /// <summary>
    /// Holds one installation run: the configuration, defaulted when null, and the result that
    /// steps append errors to.
    /// </summary>
    private class InstallContext
    {
        public InstallConfiguration Config { get; }
        public InstallResult Result { get; }

        public InstallContext(InstallConfiguration config)
        {
            Config = config ?? new InstallConfiguration();
            Result = new InstallResult();
            Result.Errors = new List<ApiError>();
        }

        /// <summary>
        /// Any call marks the whole result as failed, and InstallAsync checks the error count
        /// before it writes any configuration.
        /// </summary>
        public void Error(string code, string message)
        {
            var error = new ApiErrorBuilder().Code(code).Message(message).Build();
            Result.Errors.Add(error);
            Result.Success = false;
        }
    }

    public InstallService(
        IGrainFactory grainFactory,
        IHostLifetime hostLifetime,
        IHostApplicationLifetime lifetime,
        IOptionsMonitor<ServiceOptions> options,
        ILogger<InstallService> logger,
        SecretEncoder secretEncoder,
        TimeProvider timeProvider)
    {
        _grainFactory = grainFactory;
        _hostLifetime = hostLifetime;
        _hostApplicationLifetime = lifetime;
        _options = options;
        _logger = logger;
        _secretEncoder = secretEncoder;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Reads CurrentValue on every access, so a reload of the bound options is seen by later calls.
    /// </summary>
    public bool IsSetup => _options.CurrentValue.Setup;

    public bool IsStandalone => _options.CurrentValue.Cluster.Standalone;

    private async Task BootstrapDatabaseAsync(
        InstallContext context,
        string connectionString)
    {
        // The same connection string fills both fields, so the schema is migrated with the same
        // credentials that then insert the administrator.
        var options = new DatabasePersistenceOptions
        {
            Migrate = true,
            ConnectionString = connectionString,
            MigrationConnectionString = connectionString
        };
        
        // The factory is disposed when this method returns, after CreateAccountsAsync has used it.
        await using var factory = new SqliteDbConnectionFactory(
            Microsoft.Extensions.Options.Options.Create(options));
        await factory.MigrateAsync();

        await CreateAccountsAsync(context, factory);
    }

    /// <summary>
    /// Steps run in order: certificates, option objects, database plus admin account, license, then
    /// the error check and file writing. The database is bootstrapped even if certificate export
    /// already recorded an error.
    /// </summary>
    public async Task<InstallResult> InstallAsync(
        InstallConfiguration config)
    {
        var context = new InstallContext(config);

        // Errors recorded through context don't reach the outer catch; it only sees exceptions
        // that escape a step, such as a failing migration.
        try
        {
            //
            // Create SSL certificates for secure communication
            //
            await CreateCertificatesAsync(context);

            //
            // Generate configuration
            //
            var clusterOptions = CreateClusterConfiguration(context.Config);
            var apiOptions = CreateApiConfiguration(context.Config);

            //
            // Bootstrap database
            //
            await BootstrapDatabaseAsync(context, clusterOptions.Database.MigrationConnectionString!);

            //
            // Apply license activation according to the selected type
            //
            await ApplyLicenseAsync(context);

            // Check overall status
            if (context.Result.Errors.Count > 0)
            {
                // Example: two errors are rendered as "a; b" inside a single log entry.
                var errorText = string.Join("; ", context.Result.Errors.Select(x => x.ToString()));
                var reason = $"Installation failed: {errorText}";
                _logger.LogError(reason);

                // Returning here leaves no configuration files and requests no restart.
                return context.Result;
            }

            //
            // Write configuration
            //
            try
            {
                _logger.LogInformation("Saving post-installation configuration...");

                await WriteConfigurationAsync("cluster.json", clusterOptions);
                await WriteConfigurationAsync("api.json", apiOptions);

                context.Result.RedirectUri = $"https://localhost:{DefaultFrontendPort}";
                context.Result.Success = true;

                // Reached only after both files were written without an exception.
                _hostApplicationLifetime.RequestRestart(_hostLifetime, -1);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to write configuration to disk");
                // The success flag set just above is overwritten with false here.
                context.Error("00000", "Failed to write configuration to disk");

                // Do not leave configuration files if it failed... they'd be invalid
                TryDelete(GetConfigurationFilename("cluster.json"));
                TryDelete(GetConfigurationFilename("api.json"));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled error during installation");
            context.Error("00000", $"Unhandled error during installation: {ex.Message}");
        }

        return context.Result;
    }

    /// <summary>
    /// One attempt plus five retries three seconds apart, so a file that stays locked blocks the
    /// calling thread for about fifteen seconds before the error is logged and swallowed.
    /// </summary>
    private void TryDelete(string filename)
    {
        // Implement a retry policy because the files may be
        // locked by the OS briefly, after writing
        var policy = Polly.Policy
            .Handle<Exception>()
            .WaitAndRetry(5, _ => TimeSpan.FromSeconds(3));

        try
        {
            policy.Execute(() =>
            {
                System.IO.File.Delete(filename);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete configuration after installation failure");
        }
    }

    private async Task ApplyLicenseAsync(
        InstallContext context)
    {
        // A single license grain, keyed by the empty Guid.
        var grain = _grainFactory.GetGrain<ILicenseGrain>(Guid.Empty);
        
        try
        {
            switch (context.Config.License.ActivationType)
            {
                // Activation types without a case return silently.
                default:
                    return;

                case InstallConfiguration.LicenseActivationType.Manual:
                    // A blank key only logs a warning, so the install continues unlicensed.
                    if (string.IsNullOrWhiteSpace(context.Config.License.Key))
                    {
                        _logger.LogWarning("License key invalid or missing. Skipping licensing");
                        return;
                    }

                    var request = new LicenseActivationRequest(
                        Online: true,
                        LicenseKey: context.Config.License.Key,
                        ActivationData: null);

                    await grain.ActivateOnlineAsync(request);
                    break;

                case InstallConfiguration.LicenseActivationType.Trial:
                    await grain.ActivateTrialAsync();
                    break;

                case InstallConfiguration.LicenseActivationType.Skip:
                    _logger.LogInformation("User skipped licensing.");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures are logged but not added to context, so a failed activation never stops
            // installation from completing.
            _logger.LogError(ex, "License registration failed. License will be required after installation.");
        }
    }
    
    private ServiceOptions CreateClusterConfiguration(
        InstallConfiguration config)
    {
        // In standalone mode the account argument is ignored and a shared-cache SQLite file under
        // the data directory is used, so both connection strings come out identical.
        string GetConnectionString(
            InstallConfiguration.DatabaseAccountOptions options)
        {
            if (config.Cluster.Standalone)
            {
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = Path.Combine(AppInfo.DataDirectory, AppInfo.DefaultDatabaseFilename),
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Cache = SqliteCacheMode.Shared
                };

                return builder.ConnectionString;
            }

            throw new NotImplementedException();
        }

        //
        // Database configuration
        //
        var serverAccount = config.Database.Account;
        // Owner username and password fall back independently: an owner with a username but a
        // blank password keeps its username and takes the server account's password.
        var databaseOwner = config.Database.Owner;

        // If server account has username and password defined, and not the database owner then
        // they are the same account... :)
        if (string.IsNullOrWhiteSpace(databaseOwner.Username))
        { 
            databaseOwner = databaseOwner with { Username = serverAccount.Username };
        }
        if (string.IsNullOrWhiteSpace(databaseOwner.Password))
        { 
            databaseOwner = databaseOwner with { Password = serverAccount.Password };
        }

        // Provider stays null in standalone mode; because nulls are skipped when writing JSON, no
        // provider key appears in cluster.json.
        var db = new DatabasePersistenceOptions
        {
            Provider = config.Cluster.Standalone ? null : DatabasePersistenceOptions.DefaultClusteredProvider,
            Migrate = true,
            ConnectionString = GetConnectionString(serverAccount),
            MigrationConnectionString = GetConnectionString(databaseOwner)
        };

        var clusterOptions = new ServiceOptions
        {
            Setup = true,
            Name = config.Cluster.InstanceName,
            Database = db,
            Cluster = new ClusterOptions
            {
                Id = config.Cluster.Name,
                Standalone = config.Cluster.Standalone
            },

            Security = new SecurityOptions
            {
                SessionTimeout = config.Security.SessionTimeout
            },

            // Do not persist license information. It will be applied dynamically, according
            // to installation selection.
            Licensing = null
        };

        return clusterOptions;
    }

    private WebHostOptions CreateApiConfiguration(
        InstallConfiguration config)
    {
        // Only TLS 1.2 and 1.3 are listed for the endpoint.
        var tlsList = new List<string>
        {
            "Tls12",
            "Tls13"
        };

        var endpoints = new Dictionary<string, KestrelEndpointOptions>();
        // Listens on every interface at the default port over HTTPS.
        endpoints.Add("Default", new KestrelEndpointOptions
        {
            Protocols = "Http1AndHttp2",
            SslProtocols = tlsList,
            Url = $"https://*:{DefaultFrontendPort}"
        });

        var certificates = new Dictionary<string, KestrelCertificateOptions>();
        // Points at the PFX written by CreateCertificatesAsync, using the same configured password
        // that protects it.
        certificates.Add("Default", new KestrelCertificateOptions
        {
            Path = GetCertificatePath(DefaultServerCertificateStore),
            Password = config.Security.Certificate.Password
        });

        var hosts = config.Security.AllowedHosts ?? new List<string>();
        if (!hosts.Contains("localhost")) hosts.Add("localhost");
        if (!hosts.Contains("127.0.0.1")) hosts.Add("127.0.0.1");

        var options = new WebHostOptions
        {
            AllowedHosts = string.Join(";", hosts),
            Kestrel = new KestrelOptions
            {
                Endpoints = endpoints,
                Certificates = certificates
            }
        };

        return options;
    }

    private async Task CreateAccountsAsync(
        InstallContext context,
        SqliteDbConnectionFactory connectionFactory)
    {
        //
        // Prepare administrator account
        //
        var admin = context.Config.Security.Account;
        // One timestamp serves as both creation and modification time.
        var now = _timeProvider.GetUtcNow();

        try
        {
            // Only the encoded form of the password is stored on the user.
            var password = _secretEncoder.Encode(admin.Password);
            
            var principal = new User
            {
                Id = Guid.NewGuid(),
                DateCreated = now,
                DateModified = now,
                DisplayName = "Administrator",
                EmailAddress = string.Empty,
                Flags = UserFlags.SystemAdmin,
                Username = admin.Username,
                PasswordHash = password
            };

            var repo = new SqliteDbUserRepository(connectionFactory);
            await repo.CreateUserAsync(principal, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create administrator account");
            // Recording the error keeps InstallAsync from writing configuration.
            context.Error("00000", $"Failed to create administrator account: {ex.Message}");
        }
    }

    private async Task CreateCertificatesAsync(
        InstallContext context)
    {
        // Only the server PEM is checked; when it exists, whatever files are already in the folder
        // are reused as they are.
        if (System.IO.File.Exists(GetCertificatePath(DefaultServerCertificate)))
        {
            _logger.LogWarning("Skipping certificate generation. Certificates already exist in target location.");
            return;
        }

        _logger.LogInformation("Generating SSL/TLS certificate chain...");

        var certOptions = context.Config.Security.Certificate;
        // Both certificates are valid for 50 × 365 = 18,250 days.
        var expiry = TimeSpan.FromDays(365) * 50;

        var ca = new X509CertificateGenerator()
            .CertificateAuthority()
            .DistinguishedName(
                certOptions.Issuer,
                certOptions.OrganizationName,
                certOptions.Locality,
                certOptions.State,
                certOptions.Country)
            .ExpiresIn(expiry)
            .Generate();

        // SANs are "localhost" followed by the allowed hosts, without removing duplicates.
        var sans = new List<string>();
        sans.Add("localhost");
        sans.AddRange(context.Config.Security.AllowedHosts ?? new List<string>());

        var server = new X509CertificateGenerator()
            .DistinguishedName(DefaultCommonName,
                certOptions.OrganizationName,
                certOptions.Locality,
                certOptions.State,
                certOptions.Country)
            .ExpiresIn(expiry)
            .SubjectAlternativeName(sans.ToArray())
            .WithTlsExtensions()
            .WithIssuer(ca)
            .Generate();

        try
        {
            // Store protected chain certificates
            await Task.Run(() =>
            {
                SaveCert(DefaultCaCertificate, stream => ca.ExportCertificate(stream));
                SaveCert(DefaultCaPrivateKey, stream => ca.ExportPrivateKey(stream));

                SaveCert(DefaultServerCertificate, stream => server.ExportCertificate(stream));
                SaveCert(DefaultServerPrivateKey, stream => server.ExportPrivateKey(stream));

                // The PKCS#12 store is the file Kestrel loads, protected with the configured
                // certificate password.
                SaveCert(DefaultServerCertificateStore, stream => server.ExportCertificateStore(
                    stream,
                    friendlyName: DefaultCertificateStoreFriendlyName,
                    password: certOptions.Password));
            });

            _logger.LogInformation("Generated X.509 certificate <{Subject}>", ca.Certificate?.SubjectDN);
            _logger.LogInformation("Generated X.509 certificate <{Subject}>", server.Certificate?.SubjectDN);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export SSL/TLS certificate(s)");
            // Any export failure adds one error, and files written before it stay on disk.
            context.Error("00000", $"Failed to export SSL/TLS X.509 certificate(s)");
        }
    }

    /// <summary>
    /// Opens the named file under the certificate folder, creating the folder first and truncating
    /// an existing file, then lets the action write into the stream.
    /// </summary>
    internal static void SaveCert(
        string name,
        Action<Stream> action)
    {
        var path = GetCertificatePath(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var fs = File.Open(path, FileMode.Create, FileAccess.Write);
        action(fs);
    }

    /// <summary>
    /// Despite the parameter name, the argument is a file name joined under the data directory's
    /// certificate folder.
    /// </summary>
    private static string GetCertificatePath(
        string directoryName)
    {
        return Path.Combine(AppInfo.DataDirectory, DefaultCertificatePath, directoryName);
    }

    private static string GetConfigurationFilename(string filename)
    {
        return Path.Combine(AppInfo.ConfigDirectory, filename);
    }

    /// <summary>
    /// Moves any existing file aside as a timestamped backup, then serializes the model as indented
    /// JSON with null properties left out.
    /// </summary>
    private async Task WriteConfigurationAsync<T>(
        string filename,
        T model)
    {
        var serializerOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        //
        // Backup existing configuration
        //
        var configurationFilename = Path.Combine(AppInfo.ConfigDirectory, filename);
        try
        {
            await Task.Run(() =>
            {
                if (!System.IO.File.Exists(configurationFilename))
                {
                    return;
                }

                var extension = Path.GetExtension(configurationFilename);
                var fname = Path.GetFileNameWithoutExtension(configurationFilename);
                // Local time stamp, e.g. cluster.json is moved to cluster.<yyyyMMddHHmmss>.json.
                var suffix = $".{DateTime.Now:yyyyMMddHHmmss}";
                var backup = Path.Combine(AppInfo.ConfigDirectory, $"{fname}{suffix}{extension}");

                System.IO.File.Move(configurationFilename, backup);
            });
        }
        catch (Exception ex)
        {
            // A failed backup is logged and the write still proceeds, overwriting the existing
            // file.
            _logger.LogError(ex, "Failed to backup existing configuration");
        }

        // FileMode.Create truncates any file still present at this path.
        await using var stream = new FileStream(configurationFilename, FileMode.Create, FileAccess.Write);
        await JsonSerializer.SerializeAsync(stream, model, serializerOptions);
    }

}
