/*
 * Static application identity and filesystem layout, plus one-time process startup. Names come
 * from BuildInfo, and every data path hangs off a per-product folder under the machine-wide common
 * application data directory. Bootstrap must run before logging is used. It creates the data,
 * config and logs folders, moves the working directory to the assembly's folder, and publishes two
 * environment variables. It then installs a Serilog bootstrap logger along with process-exit and
 * unhandled-exception hooks.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Serilog;

namespace Pritador.Fusion.Infrastructure;

public static class AppInfo
{
    public static bool RestartRequested = true;

    public static string Manufacturer                       => BuildInfo.Company                                            ;
    public static string ProductName                        => BuildInfo.ProductName                                        ;
    public static string ProductId                          => BuildInfo.ProductId                                          ;
    public static string DefaultDatabaseFilename            => $"FusionConfig.db"                                           ;
    public static string DisplayName                        => $"{Manufacturer} {ProductName}"                              ;
    /// <summary>
    /// Version and BaseDirectory are recomputed by reflection on every read. GetExecutingAssembly
    /// refers to the assembly holding AppInfo, and the version falls back to 0.0.0 when that
    /// assembly has none.
    /// </summary>
    public static string Version                            => GetApplicationVersion()                                      ;
    public static string BaseDirectory                      => GetApplicationPath()                                         ;
    /// <summary>
    /// Example: on Windows this is %ProgramData%\&lt;Manufacturer&gt;\&lt;ProductId&gt;.
    /// </summary>
    public static string DataDirectory                      => Path.Combine(Environment.GetFolderPath(
                                                                   Environment.SpecialFolder.CommonApplicationData),
                                                                     Manufacturer, BuildInfo.ProductId                      );
    /// <summary>
    /// A relative path, resolved against the working directory that Bootstrap sets to the assembly
    /// folder.
    /// </summary>
    public static string DocumentationDirectory             => "docs"                                                       ;
    public static string ConfigDirectory                    => Path.Combine(DataDirectory, "Config")                        ;
    public static string LogsDirectory                      => Path.Combine(DataDirectory, "Logs")                          ;
    /// <summary>
    /// Bootstrap does not create this folder. GetResourceDataDirectory only builds a path such as
    /// ...\ResourceData\&lt;guid in hyphenated lowercase form&gt;.
    /// </summary>
    public static string ResourceDataDirectory              => Path.Combine(DataDirectory, "ResourceData")                  ;
    public static string GetResourceDataDirectory(Guid resourceId)
                                                            => Path.Combine(ResourceDataDirectory, resourceId.ToString())   ;
    public static string GetConfigurationPath(string filename)
                                                            => Path.Combine(ConfigDirectory, filename)                      ;

    public static void Bootstrap(string tag)
    {
        // Skipped when the process runs without an interactive user session.
        if (Environment.UserInteractive)
        {
            Console.Title = AppInfo.DisplayName;
        }

        // CreateDirectory succeeds when a folder already exists and creates missing parents, so
        // these calls can run on every start.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(ConfigDirectory);
        Directory.CreateDirectory(LogsDirectory);
        // Relative paths such as DocumentationDirectory then resolve next to the assembly rather
        // than where the process was launched.
        Directory.SetCurrentDirectory(GetApplicationPath());
        
        // Visible to the rest of the process and to any child process started afterwards.
        Environment.SetEnvironmentVariable("PRITADOR_HOSTNAME", Environment.MachineName);
        Environment.SetEnvironmentVariable("PRITADOR_LOGDIR", LogsDirectory);

        BootstrapLogging(tag);
    }

    private static string GetApplicationVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
    }

    private static string GetApplicationPath()
    {
        return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
    }

    private static void BootstrapLogging(string tag)
    {
        var name = Environment.MachineName;
        // Example: tag Service on host H names the file Service_H_Boot_.log. Daily rolling inserts
        // the date before the extension.
        var bootFileLogPath = Path.Combine(LogsDirectory, $"{tag}_{name}_Boot_.log");

        // Logs everything from Verbose up to both console and file. The file is shared between
        // processes, rolls daily or at 5 MB, and is flushed to disk at least hourly.
        // CreateBootstrapLogger produces a logger that can later be replaced by a fuller
        // configuration.
        Log.Logger = new LoggerConfiguration()
        .Enrich.FromLogContext()
        .MinimumLevel.Verbose()
        .WriteTo.Console(
            outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
        .WriteTo.File(bootFileLogPath,
            outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3} {SourceContext}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: 5 * 1024 * 1024,
            shared: true,
            flushToDiskInterval: TimeSpan.FromHours(1),
            rollingInterval: RollingInterval.Day,
            rollOnFileSizeLimit: true)
        .CreateBootstrapLogger();

        Log.Information("{DisplayName} {Version}", DisplayName, Version);

        // Handlers are added on every Bootstrap call, so calling it twice logs each exit and crash
        // twice.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
    }

    private static void OnProcessExit(object? sender, EventArgs e)
    {
        Log.Information("Detected process exit");
        // Writes out buffered file entries that the hourly flush interval would otherwise still
        // hold.
        Log.CloseAndFlush();
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object and may be a non-Exception value, which is logged
        // without details.
        if (e.ExceptionObject is Exception exception)
             Log.Fatal(exception, "Unhandled exception");

        else Log.Fatal("Unhandled exception");
    }
}
