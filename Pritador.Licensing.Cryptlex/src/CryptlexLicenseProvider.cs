/*
 * Adapts the LexActivator library to ILicenseProvider. Each public operation goes through Try,
 * which runs the one-time LexActivator setup from Options on first use and turns LexActivator
 * exceptions into LicenseException. GetLicense builds a License snapshot in two steps: it first
 * decides the kind from the genuineness checks, then reads mode, status, expiry, key, features,
 * meters, metadata and user for that kind. If a LicenseException escapes, it falls back to an
 * empty InvalidOrExpired license. Offline operations exchange data with LexActivator through
 * temporary files that are filled from LicenseActivationData or read back into it. The license
 * callback registered during setup, and Refresh, both rebuild the snapshot and raise
 * LicenseUpdated.
 */
namespace Pritador.Licensing.Cryptlex;

using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using global::Cryptlex;
using IO;

public sealed class CryptlexLicenseProvider : ILicenseProvider {
    /// <summary>
    /// Initialize applies these settings to LexActivator once, on the first call through Try.
    /// KnownFeatures, KnownMeters and KnownMetadata are different: they are read again on every
    /// GetLicense, so later changes to them take effect.
    /// </summary>
    public class Options {
        public string? DataDirectory { get; set; }
        /// <summary>
        /// Passed to LexActivator with the null-forgiving operator, so it has to be set before the
        /// first operation.
        /// </summary>
        public string? ProductData { get; set; }
        /// <summary>
        /// Passed to LexActivator with the null-forgiving operator, so it has to be set before the
        /// first operation.
        /// </summary>
        public string? ProductId { get; set; }
        public string? Host { get; set; }
        public string? Proxy { get; set; }
        public string? Version { get; set; }
        public string? ReleaseVersion { get; set; }
        /// <summary>
        /// Keys looked up as feature flags in GetLicense; null means no features are reported.
        /// </summary>
        public IEnumerable<string>? KnownFeatures { get; set; }
        /// <summary>
        /// Keys looked up as meter attributes in GetLicense; null means no meters are reported.
        /// </summary>
        public IEnumerable<string>? KnownMeters { get; set; }
        /// <summary>
        /// Keys read as license metadata in GetLicense; null means the metadata dictionary is
        /// empty.
        /// </summary>
        public IEnumerable<string>? KnownMetadata { get; set; }
        public LexActivator.PermissionFlags PermissionFlags { get; set; }

        public Options() {
            // LA_USER applies unless the caller sets other flags before setup runs.
            PermissionFlags = LexActivator.PermissionFlags.LA_USER;
        }
    }

    private Options Config { get; }

    /// <summary>
    /// Set only after Initialize returns, so a setup that throws runs again from the start on the
    /// next call.
    /// </summary>
    private bool Initialized { get; set; }

    public CryptlexLicenseProvider( Options config ) {
        Config = config ?? throw new ArgumentNullException( nameof( config ) );
    }

    /// <summary>
    /// Unregisters the license callback so LexActivator stops calling OnLicenseCallback on this
    /// instance.
    /// </summary>
    public void Dispose() {
        LexActivator.SetLicenseCallback( null );
    }

    /// <summary>
    /// Raised by OnLicenseUpdate, both from the library callback and from Refresh, always with
    /// changed set to true.
    /// </summary>
    public event EventHandler<LicenseEventArgs>? LicenseUpdated;

    private void EnsureInitialized() {
        if( Initialized ) {
            return;
        }

        Initialize();
        Initialized = true;
    }

    /// <summary>
    /// Optional settings are applied only when non-empty. Product data, product id and the callback
    /// are applied on every setup run.
    /// </summary>
    private void Initialize() {
        if( !String.IsNullOrEmpty( Config.DataDirectory ) ) {
            LexActivator.SetDataDirectory( Config.DataDirectory! );
        }

        if( !String.IsNullOrEmpty( Config.Host ) ) {
            LexActivator.SetCryptlexHost( Config.Host! );
        }

        if( !String.IsNullOrEmpty( Config.Proxy ) ) {
            LexActivator.SetNetworkProxy( Config.Proxy! );
        }

        LexActivator.SetProductData( Config.ProductData! );
        LexActivator.SetProductId( Config.ProductId!, Config.PermissionFlags );
        // From here the library can call OnLicenseCallback, which in turn calls GetLicense.
        LexActivator.SetLicenseCallback( OnLicenseCallback );

        if( !String.IsNullOrEmpty( Config.Version ) ) {
            LexActivator.SetAppVersion( Config.Version! );
        }

        if( !String.IsNullOrEmpty( Config.ReleaseVersion ) ) {
            LexActivator.SetReleaseVersion( Config.ReleaseVersion! );
        }
    }

    /// <summary>
    /// Builds the snapshot inside Try so setup happens first. Kind, key, issues, mode, status,
    /// expiry and user each catch their own library errors. Feature and meter lookups rethrow
    /// unexpected codes as LicenseException, which lands in the catch below.
    /// </summary>
    public License GetLicense() {
        try {
            return Try( () => {
                var timestamp = DateTime.UtcNow;

                // The kind is decided first because mode, status and expiry each query the library
                // differently per kind.
                var kind = GetLicenseKind();
                var mode = GetLicenseActivationMode( kind );
                var status = GetStatus( kind );
                var licenseKey = GetLicenseKey();
                var expiration = GetDateExpires( kind );
                // ToImmutableList forces the lazy GetFeatures and GetMeters enumerators here,
                // inside Try, so their exceptions are raised before the License is built.
                var features = GetFeatures().ToImmutableList();
                var meters = GetMeters().ToImmutableList();
                var metadata = GetLicenseMetadata();
                var licenseTo = GetLicenseUser();
                var issues = GetValidationIssues();

                var license = new License {
                    Kind = kind,
                    Mode = mode,
                    Status = status,
                    LicenseKey = licenseKey,
                    DateExpires = expiration,
                    DateLastUpdated = timestamp,
                    Features = features,
                    Meters = meters,
                    Metadata = metadata,
                    IssuedTo = licenseTo,
                    Issues = issues
                };
                return license;
            } );
        }
        catch( LicenseException ex ) {
            // Fallback for any LicenseException, including a failed setup: an InvalidOrExpired
            // license with empty collections and the exception message as its only issue.
            var timestamp = DateTime.UtcNow;

            var license = new License {
                Kind = LicenseKind.InvalidOrExpired,
                Mode = default,
                Status = default,
                LicenseKey = String.Empty,
                DateExpires = DateTime.MinValue,
                DateLastUpdated = timestamp,
                Features = ImmutableList<LicenseFeature>.Empty,
                Metadata = ImmutableDictionary<string, LicenseMetadataValue>.Empty,
                Meters = ImmutableList<LicenseMeter>.Empty,
                IssuedTo = null,
                Issues = ImmutableList<LicenseValidationIssue>.Empty.Add( new LicenseValidationIssue( ex.Message ) )
            };
            return license;
        }
    }

    /// <summary>
    /// Reports no issues whenever IsLicenseGenuine returns without throwing, whatever code it
    /// returns. Only a thrown LexActivatorException becomes a single issue carrying its message.
    /// </summary>
    private static ImmutableList<LicenseValidationIssue> GetValidationIssues() {
        try {
            LexActivator.IsLicenseGenuine();
            return ImmutableList<LicenseValidationIssue>.Empty;
        }
        catch( LexActivatorException ex ) {
            return ImmutableList<LicenseValidationIssue>.Empty.Add( new LicenseValidationIssue( ex.Message ) );
        }
    }

    private static string GetLicenseKey() {
        try {
            // A null key and a library error both give an empty string.
            return LexActivator.GetLicenseKey() ?? String.Empty;
        }
        catch( LexActivatorException ) {
            return string.Empty;
        }
    }

    private static LicenseResult ToLicenseResult( int code ) {
        // Zero means success; any other code, e.g. 25, becomes LicenseResult.Error(25).
        var result = code == 0 ? LicenseResult.Success : LicenseResult.Error( code );
        return result;
    }


    private static DateTime ToDateTime( uint seconds ) {
        // Zero marks no date and maps to DateTime.MinValue. Otherwise the value is Unix seconds,
        // so 86400 gives one day after the epoch in UTC.
        var result = seconds != 0 ? DateTimeOffset.FromUnixTimeSeconds( seconds ).UtcDateTime : DateTime.MinValue;
        return result;
    }

    /// <summary>
    /// The library writes the request to a fresh temporary file, which GetActivationData reads into
    /// memory and deletes.
    /// </summary>
    public LicenseActivationData GenerateOfflineTrialActivationRequest() {
        return Try( () => {
            using var file = CreateTemporaryFile( Config.DataDirectory );
            LexActivator.GenerateOfflineTrialActivationRequest( file.Path );
            var activation = GetActivationData( file );
            return activation;
        } );
    }

    public LicenseActivationData GenerateOfflineActivationRequest( LicenseActivation activation ) {
        return Try( () => {
            using var file = CreateTemporaryFile( Config.DataDirectory );
            // The key from the argument is stored in LexActivator before the request file is
            // generated.
            LexActivator.SetLicenseKey( activation.LicenseKey );
            LexActivator.GenerateOfflineActivationRequest( file.Path );
            var data = GetActivationData( file );
            return data;
        } );
    }

    public LicenseActivationData GenerateOfflineDeactivationRequest( LicenseActivation activation ) {
        return Try( () => {
            using var file = CreateTemporaryFile( Config.DataDirectory );
            LexActivator.GenerateOfflineDeactivationRequest( file.Path );
            var data = GetActivationData( file );
            return data;
        } );
    }

    /// <summary>
    /// Runs through Try, so the first call performs setup, including the product id, before the
    /// fingerprint is passed on.
    /// </summary>
    public LicenseResult SetCustomFingerprint( string value ) {
        return Try( () => {
            LexActivator.SetCustomDeviceFingerprint( value );
            return LicenseResult.Success;
        } );
    }

    /// <summary>
    /// Replaces the app version set from Options. Library errors are thrown as LicenseException
    /// rather than returned as an error result.
    /// </summary>
    public LicenseResult SetApplicationVersion( string value ) {
        return Try( () => {
            LexActivator.SetAppVersion( value );
            return LicenseResult.Success;
        } );
    }

    /// <summary>
    /// Calls ActivateLicense again only for a license activated online that is not a trial. Every
    /// other case just rebuilds the snapshot and raises LicenseUpdated.
    /// </summary>
    public LicenseResult Refresh() {
        var license = GetLicense();
        if( !license.IsActivatedOnline || license.IsAnyTrial ) {
            OnLicenseUpdate();
            return LicenseResult.Success;
        }

        try {
            // Not wrapped in Try: a library error here is returned as an error result with its
            // code instead of being thrown, and LicenseUpdated is not raised.
            LexActivator.ActivateLicense();
            OnLicenseUpdate();
            return LicenseResult.Success;
        }
        catch( LexActivatorException ex ) {
            return LicenseResult.Error( ex.Code );
        }
    }

    public LicenseResult Reset() {
        return Try( () => {
            LexActivator.Reset();
            return LicenseResult.Success;
        } );
    }

    public LicenseResult ActivateUnverifiedTrial( TimeSpan duration ) {
        // Durations under one day are rejected before setup runs.
        if( duration.TotalDays < 1 ) {
            throw new ArgumentException( message: "Trial duration must be at least 1 day in length", paramName: nameof( duration ) );
        }

        return Try( () => {
            // Whole days are passed with the fraction truncated: 1.9 days becomes 1 and 10.5 days
            // becomes 10.
            var code = LexActivator.ActivateLocalTrial( (uint)duration.TotalDays );
            return ToLicenseResult( code );
        } );
    }

    public LicenseResult ActivateTrialOffline( LicenseActivation activation ) {
        // The key and non-empty response data are checked before any file is created.
        CheckActivationData( activation, requireActivationData: true );
        return Try( () => {
            using var file = CreateTemporaryFile( Config.DataDirectory );
            // The response bytes go into a temporary file because the library reads activation
            // data from a path. The file is disposed when the lambda ends.
            CreateActivationData( file, activation.ActivationData!.Value );
            var code = LexActivator.ActivateTrialOffline( file.Path );
            return ToLicenseResult( code );
        } );
    }

    public LicenseResult ActivateTrialOnline() {
        return Try( () => {
            var code = LexActivator.ActivateTrial();
            return ToLicenseResult( code );
        } );
    }

    public LicenseResult ActivateOnline( LicenseActivation activation ) {
        // Online activation needs only a license key, not activation data.
        CheckActivationData( activation );
        return Try( () => {
            LexActivator.SetLicenseKey( activation.LicenseKey );
            var code = LexActivator.ActivateLicense();
            return ToLicenseResult( code );
        } );
    }

    public LicenseResult ActivateOffline( LicenseActivation activation ) {
        CheckActivationData( activation, requireActivationData: true );

        return Try( () => {
            using var file = CreateTemporaryFile( Config.DataDirectory );
            CreateActivationData( file, activation.ActivationData!.Value );
            // The file is written first, then the key is stored, then the library activates from
            // the file path.
            LexActivator.SetLicenseKey( activation.LicenseKey );
            var code = LexActivator.ActivateLicenseOffline( file.Path );
            return ToLicenseResult( code );
        } );
    }

    public LicenseResult DeactivateOnline() {
        return Try( () => {
            // Returns the library's code as a result; a thrown library error becomes
            // LicenseException instead.
            var code = LexActivator.DeactivateLicense();
            return ToLicenseResult( code );
        } );
    }

    /// <summary>
    /// The result is Success whenever the library call does not throw. Library errors become
    /// LicenseException.
    /// </summary>
    public LicenseResult IncrementMeter( string key, uint count = 1 ) {
        return Try( () => {
            LexActivator.IncrementActivationMeterAttributeUses( key, count );
            return LicenseResult.Success;
        } );
    }

    public LicenseResult DecrementMeter( string key, uint count = 1 ) {
        return Try( () => {
            LexActivator.DecrementActivationMeterAttributeUses( key, count );
            return LicenseResult.Success;
        } );
    }

    /// <summary>
    /// Rebuilds the full snapshot through GetLicense, so listeners get a License even when the
    /// library fails. No event is raised when nobody subscribes.
    /// </summary>
    private void OnLicenseUpdate() {
        var license = GetLicense();
        LicenseUpdated?.Invoke( this, new LicenseEventArgs( license, changed: true ) );
    }

    /// <summary>
    /// The status code from the library is ignored; the snapshot is read fresh instead.
    /// </summary>
    private void OnLicenseCallback( uint status ) {
        OnLicenseUpdate();
    }

    /// <summary>
    /// Checks full license, then online trial, then local trial, and returns the first that
    /// matches, so a license plus a trial is reported as Full. Codes 20 to 22 still count as a full
    /// license and 25 as a trial; GetStatus then maps those codes to a status. Other codes fall
    /// through to the next check and finally to None, while a thrown error gives InvalidOrExpired.
    /// </summary>
    private static LicenseKind GetLicenseKind() {
        try {
            var genuinity = LexActivator.IsLicenseGenuine();
            if( genuinity == 0 || genuinity is >= 20 and <= 22 ) {
                return LicenseKind.Full;
            }

            genuinity = LexActivator.IsTrialGenuine();
            if( genuinity == 0 || genuinity == 25 ) {
                return LicenseKind.Trial;
            }

            genuinity = LexActivator.IsLocalTrialGenuine();
            if( genuinity == 0 || genuinity == 25 ) {
                return LicenseKind.UnverifiedTrial;
            }

            return LicenseKind.None;
        }
        catch( LexActivatorException ) {
            return LicenseKind.InvalidOrExpired;
        }
    }

    /// <summary>
    /// The trial kinds have a fixed mode. Only a full license asks the library, matching its
    /// current mode text against online and offline while ignoring case; any other text or an error
    /// gives None.
    /// </summary>
    private static LicenseActivationMode GetLicenseActivationMode( LicenseKind kind ) {
        switch( kind ) {
        case LicenseKind.None:
            return LicenseActivationMode.None;

        case LicenseKind.InvalidOrExpired:
            return LicenseActivationMode.Unknown;

        case LicenseKind.Trial:
            return LicenseActivationMode.Online;

        case LicenseKind.UnverifiedTrial:
            return LicenseActivationMode.Offline;

        case LicenseKind.Full: {
            try {
                var mode = LexActivator.GetActivationMode();
                if( "online".Equals( mode.CurrentMode, StringComparison.OrdinalIgnoreCase ) ) {
                    return LicenseActivationMode.Online;
                }

                if( "offline".Equals( mode.CurrentMode, StringComparison.OrdinalIgnoreCase ) ) {
                    return LicenseActivationMode.Offline;
                }

                return LicenseActivationMode.None;
            }
            catch( LexActivatorException ) {
                return LicenseActivationMode.None;
            }
        }

        default:
            return LicenseActivationMode.None;
        }
    }

    /// <summary>
    /// Repeats the genuineness check for this kind and maps its code. For a full license, for
    /// example, 21 is Suspended and 53 is Pending. Unlisted codes map to Inactive; a thrown error
    /// or a kind outside the cases gives Unknown.
    /// </summary>
    private static LicenseStatus GetStatus( LicenseKind kind ) {
        try {
            var genuinity = -1;
            switch( kind ) {
            case LicenseKind.UnverifiedTrial:
                genuinity = LexActivator.IsLocalTrialGenuine();
                if( genuinity == 0 ) {
                    return LicenseStatus.Active;
                }

                if( genuinity == 25 ) {
                    return LicenseStatus.Expired;
                }

                if( genuinity == 26 ) {
                    return LicenseStatus.Expired;
                }

                return LicenseStatus.Inactive;

            case LicenseKind.Trial:
                genuinity = LexActivator.IsTrialGenuine();
                if( genuinity == 0 ) {
                    return LicenseStatus.Active;
                }

                if( genuinity == 25 ) {
                    return LicenseStatus.Expired;
                }

                return LicenseStatus.Inactive;

            case LicenseKind.Full:
                genuinity = LexActivator.IsLicenseGenuine();
                if( genuinity == 0 ) {
                    return LicenseStatus.Active;
                }

                if( genuinity == 20 ) {
                    return LicenseStatus.Expired;
                }

                if( genuinity == 21 ) {
                    return LicenseStatus.Suspended;
                }

                if( genuinity == 22 ) {
                    return LicenseStatus.Inactive;
                }

                if( genuinity == 53 ) {
                    return LicenseStatus.Pending;
                }

                return LicenseStatus.Inactive;

            case LicenseKind.None:
            case LicenseKind.InvalidOrExpired:
                return LicenseStatus.Inactive;
            }

            return LicenseStatus.Unknown;
        }
        catch( LexActivatorException ) {
            return LicenseStatus.Unknown;
        }
    }

    /// <summary>
    /// Kinds without an expiry getter keep zero and so return DateTime.MinValue. This catches every
    /// exception type, not only library errors.
    /// </summary>
    private static DateTime GetDateExpires( LicenseKind kind ) {
        try {
            var expiration = 0U;
            switch( kind ) {
            case LicenseKind.UnverifiedTrial:
                expiration = LexActivator.GetLocalTrialExpiryDate();
                break;

            case LicenseKind.Trial:
                expiration = LexActivator.GetTrialExpiryDate();
                break;

            case LicenseKind.Full:
                expiration = LexActivator.GetLicenseExpiryDate();
                break;
            }

            return ToDateTime( expiration );
        }
        catch( Exception ) {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// All three fields or none: one failing getter makes the whole user null, and null fields
    /// become empty strings.
    /// </summary>
    private static LicenseUser? GetLicenseUser() {
        try {
            var company = LexActivator.GetLicenseUserCompany() ?? string.Empty;
            var name = LexActivator.GetLicenseUserName() ?? string.Empty;
            var email = LexActivator.GetLicenseUserEmail() ?? string.Empty;
            return new LicenseUser( company, name, email );
        }
        catch( LexActivatorException ) {
            return null;
        }
    }

    /// <summary>
    /// Reads license metadata for each configured key and leaves out keys the library rejects.
    /// </summary>
    private ImmutableDictionary<string, LicenseMetadataValue> GetLicenseMetadata() {
        var result = GetMetadata( Config.KnownMetadata!, LexActivator.GetLicenseMetadata ).ToImmutableDictionary();
        return result;
    }

    /// <summary>
    /// Lazy: the extractor runs for a key only when the result is enumerated, here by
    /// ToImmutableDictionary. A null value is stored as an empty string, so it differs from a key
    /// that was skipped.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, LicenseMetadataValue>> GetMetadata( IEnumerable<string> keys, Func<string, string> extractor ) {
        foreach( var key in keys ?? Enumerable.Empty<string>() ) {
            if( TryGetExtendedLicenseAttribute( key, out var value, extractor ) ) {
                yield return new KeyValuePair<string, LicenseMetadataValue>( key, new LicenseMetadataValue( value ?? String.Empty ) );
            }
        }
    }

    /// <summary>
    /// Codes 1 and 76 mean the key is skipped. Any other library error becomes a LicenseException
    /// that leaves GetLicense through its fallback license.
    /// </summary>
    private static bool TryGetFeatureFlag( string key, out LicenseFeature value ) {
        try {
            var flag = LexActivator.GetProductVersionFeatureFlag( key );
            value = new LicenseFeature( flag.Name, flag.Data, flag.Enabled );
            return true;
        }
        catch( LexActivatorException ex ) when( ex.Code is 1 or 76 ) {
            value = default!;
            return false;
        }
        catch( LexActivatorException ex ) {
            throw ex.ToLicenseException();
        }
    }

    /// <summary>
    /// Lazy and in configured order; each key yields at most one feature.
    /// </summary>
    private IEnumerable<LicenseFeature> GetFeatures() {
        foreach( string key in Config.KnownFeatures ?? Enumerable.Empty<string>() ) {
            if( TryGetFeatureFlag( key, out LicenseFeature feature ) ) {
                yield return feature;
            }
        }
    }

    /// <summary>
    /// Codes 1 and 72 mean the key is skipped. Any other library error becomes a LicenseException
    /// that leaves GetLicense through its fallback license.
    /// </summary>
    private static bool TryGetMeterAttribute( string key, out LicenseMeter value ) {
        try {
            var attr = LexActivator.GetLicenseMeterAttribute( key );
            value = new LicenseMeter( attr.Name, attr.TotalUses, attr.AllowedUses );
            return true;
        }
        catch( LexActivatorException ex ) when( ex.Code is 1 or 72 ) {
            value = default!;
            return false;
        }
        catch( LexActivatorException ex ) {
            throw ex.ToLicenseException();
        }
    }

    /// <summary>
    /// Lazy and in configured order; each key yields at most one meter.
    /// </summary>
    private IEnumerable<LicenseMeter> GetMeters() {
        foreach( string key in Config.KnownMeters ?? Enumerable.Empty<string>() ) {
            if( TryGetMeterAttribute( key, out LicenseMeter meter ) ) {
                yield return meter;
            }
        }
    }

    /// <summary>
    /// The common path for library calls. Setup runs first on each call until it has once
    /// succeeded, and only LexActivatorException is converted; LicenseException and other
    /// exceptions pass through unchanged.
    /// </summary>
    [MethodImpl( MethodImplOptions.AggressiveInlining )]
    private T Try<T>( Func<T> action ) {
        try {
            EnsureInitialized();
            return action.Invoke();
        }
        catch( LexActivatorException ex ) {
            throw ex.ToLicenseException();
        }
    }

    /// <summary>
    /// A blank or whitespace directory falls back to the system temp path. The name comes from
    /// TempFile.GetTempFilename with a tmp_ prefix and a .tmp extension.
    /// </summary>
    private static TempFile CreateTemporaryFile( string? path ) {
        if( String.IsNullOrWhiteSpace( path ) ) {
            path = System.IO.Path.GetTempPath();
        }

        var result = new TempFile( System.IO.Path.Combine( path, TempFile.GetTempFilename( 8, ".tmp", "tmp_" ) ) );
        return result;
    }

    /// <summary>
    /// Writes the caller's activation bytes into the temp file and closes the stream before the
    /// library reads the path.
    /// </summary>
    private static void CreateActivationData( TempFile file, LicenseActivationData data ) {
        using var target = file.OpenWrite( truncate: false );
        data.WriteTo( target );
    }


    /// <summary>
    /// Reads the whole file into memory. The stream is opened with deleteOnClose set, before the
    /// caller's TempFile is disposed.
    /// </summary>
    private static LicenseActivationData GetActivationData( TempFile file ) {
        using var source = file.OpenRead( deleteOnClose: true );
        using var target = new MemoryStream();
        source.CopyTo( target );
        var result = new LicenseActivationData( target.ToArray() );
        return result;
    }

    /// <summary>
    /// A null activation or an empty key throws ArgumentNullException before setup. Offline callers
    /// also need non-empty ActivationData, or else they get a LicenseException with provider code
    /// -1 and InvalidInput.
    /// </summary>
    private static void CheckActivationData( LicenseActivation activation, bool requireActivationData = false ) {
        if( activation == null ) {
            throw new ArgumentNullException( paramName: nameof( activation ) );
        }

        if( String.IsNullOrEmpty( activation.LicenseKey ) ) {
            throw new ArgumentNullException( paramName: nameof( LicenseActivation.LicenseKey ) );
        }

        if( requireActivationData ) {
            if( activation.ActivationData == null || activation.ActivationData.Value.Data.Length == 0 ) {
                throw new LicenseException( providerResultCode: -1, LicenseResultCode.InvalidInput, message: "Offline activation change response code must be provided" );
            }
        }
    }

    /// <summary>
    /// Every LexActivatorException gives false, whether its code is 1, 64, 65, 68 or any other;
    /// other exception types propagate.
    /// </summary>
    private static bool TryGetExtendedLicenseAttribute( string key, out string? value, Func<string, string> extractor ) {
        try {
            value = extractor( key );
            return true;
        }
        catch( LexActivatorException ex ) when( ex.Code is 1 or >= 64 and <= 65 or 68 ) {
            value = default;
            return false;
        }
        catch( LexActivatorException ) {
            value = default;
            return false;
        }
    }
}
