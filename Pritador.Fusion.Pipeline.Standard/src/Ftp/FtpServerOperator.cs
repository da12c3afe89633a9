/*
 * Hosts an FTP server inside a pipeline operator and emits uploaded files as record batches.
 * InitializeAsync stores the configuration and builds a generic host whose services
 * ConfigureServices registers. ExecuteAsync emits Listening, runs the host until cancellation,
 * then emits Done. The FtpService wrapper ties the FTP server's start and stop to the host
 * lifetime. ReceiveFileAsync turns one received file into a two-column batch on FileReceived.
 */
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Standard.Ftp;

public sealed class FtpServerOperator : BasePipelineOperator, IDisposable
{
	private Options? ServerOptions { get; set; }
	private IHost? ServerHost { get; set; }

	public override Task InitializeAsync(IPipelineOperatorContext context)
	{
		// ConfigureServices dereferences these options while Build runs, so configuration must be
		// present for initialization to succeed.
		ServerOptions = context.Configuration<Options>();
		ServerHost = new HostBuilder()
			.ConfigureServices(services =>
			{
				ConfigureServices(services, context);
			})
			.Build();

		return Task.CompletedTask;
	}

	public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
	{
		try
		{
			// Listening and Done carry no batch. RunAsync returns only after the host shuts down,
			// so Done marks the end of the server's lifetime.
			await context.EmitAsync(null, Selector.Listening);
			await ServerHost!.RunAsync(cancellationToken);
			await context.EmitAsync(null, Selector.Done);
		}
		catch (Exception ex)
		{
			// Any exception from the run is logged and reported, and no selector is emitted.
			context.Log.LogError(ex, "Failed to initialize FTP server");
			context.Error("Failed to initialize FTP server");
		}
	}

	private class FtpService : IHostedService
	{
		IFtpServerHost _host;

		public FtpService(IFtpServerHost host)
		{
			_host = host;
		}

		public Task StartAsync(CancellationToken cancellationToken) => _host.StartAsync(cancellationToken);
		public Task StopAsync(CancellationToken cancellationToken) => _host.StopAsync(cancellationToken);
	}

	public void Dispose()
	{
		ServerHost?.Dispose();
	}

	internal static async Task ReceiveFileAsync(IPipelineOperatorContext context, string filename, Stream stream)
	{
		// The whole stream is read into a one-element binary array, so the file is held in memory
		// and its byte count comes from element 0.
		var binaryArray = new BinaryArrayBuilder().Append(stream).Build();

		var length = binaryArray.GetValueLength(0);
		context.Info("Received file <{0}> ({1} byte(s))", filename, length);

		var output = new RecordBatch.Builder()
			.Append("Filename", false, x => x.String(x => x.Append(filename)))
			.Append("FileData", false, binaryArray)
			.Build();

		await context.EmitAsync(output, Selector.FileReceived);
	}

	private void ConfigureServices(IServiceCollection services, IPipelineOperatorContext context)
	{
		// Setup authentication
		FtpServerMembershipProvider membershipProvider;
		// The mode is matched case-insensitively. In explicit mode each configured user becomes an
		// FtpUser. An empty user list or an unknown mode raises a fatal error and returns before
		// any services are registered.
		switch (ServerOptions!.AuthenticationMode.ToLowerInvariant())
		{
			case "anonymous":
				membershipProvider = new FtpServerMembershipProvider(FtpAuthenticationMode.Anonymous);
				break;
			case "internal":
				membershipProvider = new FtpServerMembershipProvider(FtpAuthenticationMode.Internal);
				break;
			case "explicit":
				{
					if (ServerOptions.Users is null || !ServerOptions.Users.Any())
					{
						context.FatalError("At least one user must be specified to use explicit authentication");
						return;
					}
					var users = ServerOptions.Users.Select(user => new FtpUser("explicit", user.Username, user.Password)).ToArray();
					membershipProvider = new FtpServerMembershipProvider(FtpAuthenticationMode.Explicit, users);
				}
				break;
			default:
				context.FatalError("Unrecognized authentication mode <{0}>", ServerOptions.AuthenticationMode);
				return;
		}

		services
			.Configure<FtpServerOptions>(options =>
			{
				// Setup port
				options.Port = ServerOptions.Port ?? 21;
				options.MaxActiveConnections = ServerOptions.MaxConnections ?? 1;
			})
			.Configure<AuthTlsOptions>(authTls =>
			{
				// Only connection type "authtls" reaches the checks below, and it always ends in a
				// fatal error, with the missing-certificate message taking precedence.
				if (ServerOptions.ConnectionType != "authtls")
					return;

				if (ServerOptions.ConnectionCertificateId is null)
				{
					context.FatalError("A certificate must be specified to use TLS");
					return;
				}

				context.FatalError("AuthTLS is not supported");
			})
			.Configure<SimplePasvOptions>(simplePasv =>
			{
				// Setup passive mode
				if (ServerOptions.ConnectionMode != "passive")
					return;

				// A null port does not match this pattern, so it passes and takes the defaults
				// below. Both unset gives the passive range 1024 to 1025, while a minimum of 80 is
				// rejected.
				if (ServerOptions.PassiveMinPort is < 1024 or > ushort.MaxValue)
				{
					context.FatalError("PASV min port must be between {0} and {1} inclusive", 1024, ushort.MaxValue);
					return;
				}

				if (ServerOptions.PassiveMaxPort is < 1024 or > ushort.MaxValue)
				{
					context.FatalError("PASV max port must be between {0} and {1} inclusive", 1024, ushort.MaxValue);
					return;
				}

				simplePasv.PasvMinPort = ServerOptions.PassiveMinPort ?? 1024;
				simplePasv.PasvMaxPort = ServerOptions.PassiveMaxPort ?? 1025;

				if (ServerOptions.PassivePublicAddress is not null)
				{
					if (!System.Net.IPAddress.TryParse(ServerOptions.PassivePublicAddress, out var publicAddress))
					{
						context.FatalError("PASV public address must be a valid IP address");
						return;
					}
					simplePasv.PublicAddress = publicAddress;
				}
			});

		// The operator and the context are registered as singletons so FTP server components can
		// resolve them. FtpService starts the FTP host together with the generic host.
		services
			.AddFtpServer(options =>
			{
				options.UsePipelineFileSystem();
			})
			.AddSingleton<IMembershipProvider>(membershipProvider)
			.AddSingleton(this)
			.AddSingleton(context)
			.AddHostedService<FtpService>();
	}

	public enum Selector
	{
		Listening,
		Done,
		FileReceived
	}

	public class Options
	{
		public string AuthenticationMode { get; set; }
		public int? Port { get; set; }
		public string? ConnectionType { get; set; }
		public string? ConnectionMode { get; set; }
		public Guid? ConnectionCertificateId { get; set; }
		public int? MaxConnections { get; set; }
		public int? PassiveMinPort { get; set; }
		public int? PassiveMaxPort { get; set; }
		public string? PassivePublicAddress { get; set; }
		public IEnumerable<User>? Users { get; set; }

		public class User
		{
			public string Username { get; set; }
			public string Password { get; set; }
		}
	}
}
