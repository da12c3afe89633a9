using System.Collections.Immutable;

namespace Pritador.Licensing;

/// <summary>
/// The parameterless primary constructor lets the property initializers run, so even new License()
/// starts with empty collections and Unknown or None enums. default(License) skips them and leaves
/// the collections null.
/// </summary>
public readonly struct License()
{
    public LicenseActivationMode Mode { get; init; } = LicenseActivationMode.Unknown;

    public LicenseKind Kind { get; init; } = LicenseKind.None;

    public LicenseStatus Status { get; init; } = LicenseStatus.Unknown;

    /// <summary>
    /// Meter keys are matched case-insensitively, and the first match wins if keys differ only by
    /// case.
    /// </summary>
    public ImmutableList<LicenseMeter> Meters { get; init; } = [];

    /// <summary>
    /// Feature keys are also matched case-insensitively, and any one matching entry that is enabled
    /// makes the feature count as enabled.
    /// </summary>
    public ImmutableList<LicenseFeature> Features { get; init; } = [];

    public ImmutableDictionary<string, LicenseMetadataValue> Metadata { get; init; } =
        ImmutableDictionary<string, LicenseMetadataValue>.Empty;

    public ImmutableList<LicenseValidationIssue> Issues { get; init; } = [];

    /// <summary>
    /// Set once, when the struct is created, in UTC, so comparisons against local-time timestamps
    /// will be off by the UTC offset.
    /// </summary>
    public DateTime DateLastUpdated { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// MinValue means any current timestamp is past expiry, so expiry and grace checks treat an
    /// unset date as long expired.
    /// </summary>
    public DateTime DateExpires { get; init; } = DateTime.MinValue;

    public LicenseUser? IssuedTo { get; init; }

    public string LicenseKey { get; init; } = string.Empty;


    /// <summary>
    ///     Gets a value indicating whether the current application is running inside a container environment.
    /// </summary>
    /// <value>
    ///     true if the application is running inside a container; otherwise, false.
    /// </value>
    /// <remarks>
    ///     This property checks the value of the "DOTNET_RUNNING_IN_CONTAINER" environment variable
    ///     and converts it to a boolean. A missing value yields false.
    /// </remarks>
    public bool IsRunningInContainer => LicenseEnvironment.IsRunningInContainer();

    /// <summary>
    ///     Determines whether the specified <paramref name="timestamp" /> falls within an expiring
    ///     <paramref name="interval" />. The license expires at <see cref="DateExpires" />.
    /// </summary>
    /// <param name="timestamp">The timestamp to check. This represents the current date and time.</param>
    /// <param name="interval">The timespan that represents the expiry interval.</param>
    /// <returns>
    ///     <c>true</c> if the <paramref name="timestamp" /> falls within the expiring <paramref name="interval" />;
    ///     otherwise, <c>false</c>.
    /// </returns>
    public bool IsExpiringWithin(DateTime timestamp, TimeSpan interval) =>
        timestamp >= DateExpires.Subtract(interval) && timestamp <= DateExpires.Add(interval);

    /// <summary>
    ///     Gets a value indicating whether the license kind is <see cref="LicenseKind.Trial" />.
    /// </summary>
    public bool IsTrial => Kind == LicenseKind.Trial;

    /// <summary>
    ///     Gets a value indicating whether the license kind is <see cref="LicenseKind.LocalTrial" />.
    /// </summary>
    public bool IsLocalTrial => Kind == LicenseKind.LocalTrial;

    /// <summary>
    ///     Gets a value indicating whether the license kind is <see cref="LicenseKind.Trial" /> or
    ///     <see cref="LicenseKind.LocalTrial" />.
    /// </summary>
    public bool IsAnyTrial => Kind is LicenseKind.Trial or LicenseKind.LocalTrial;

    /// <summary>
    ///     Gets a value indicating whether the license kind is <see cref="LicenseKind.Full" />.
    /// </summary>
    public bool IsFull => Kind == LicenseKind.Full;

    /// <summary>
    ///     Gets a value indicating whether the license status is <see cref="LicenseStatus.Active" />.
    /// </summary>
    public bool IsActive => Status == LicenseStatus.Active;

    /// <summary>
    ///     Gets a value indicating whether the license status is <see cref="LicenseStatus.Inactive" />.
    /// </summary>
    public bool IsInactive => Status == LicenseStatus.Inactive;

    /// <summary>
    ///     Gets a value indicating whether the license has expired.
    /// </summary>
    /// <returns>True if the license has expired; otherwise, false.</returns>
    public bool IsExpired => Status == LicenseStatus.Expired;

    /// <summary>
    ///     Gets a value indicating whether the license is suspended.
    /// </summary>
    /// <returns>
    ///     true if the license is suspended; otherwise, false.
    /// </returns>
    public bool IsSuspended => Status == LicenseStatus.Suspended;

    /// <summary>
    ///     Gets a value indicating whether the license status is <see cref="LicenseStatus.Revoked" />.
    /// </summary>
    public bool IsRevoked => Status == LicenseStatus.Revoked;

    /// <summary>
    ///     Gets a value indicating whether the license mode is <see cref="LicenseActivationMode.Online" />.
    /// </summary>
    public bool IsActivatedOnline => Mode == LicenseActivationMode.Online;

    /// <summary>
    ///     Gets a value indicating whether the license mode is <see cref="LicenseActivationMode.Offline" />.
    /// </summary>
    public bool IsActivatedOffline => Mode == LicenseActivationMode.Offline;

    /// <summary>
    ///     Determines whether the license is active or in a grace period based on the given timestamp and expiry interval.
    /// </summary>
    /// <param name="timestamp">The current timestamp to check against.</param>
    /// <param name="interval">The timespan that represents the expiry interval</param>
    /// <returns>True if the license is active or in a grace period; otherwise, false.</returns>
    public bool IsActiveOrInGracePeriod(DateTime timestamp, TimeSpan interval) =>
        IsActive || IsInGracePeriod(timestamp, interval);

    /// <summary>
    ///     Determines whether the license is currently in a grace period after the expiration date.
    /// </summary>
    /// <param name="timestamp">The timestamp.</param>
    /// <param name="interval">The timespan that represents the expiry interval</param>
    /// <returns>True if the license is in a grace period; otherwise, false.</returns>
    public bool IsInGracePeriod(DateTime timestamp, TimeSpan interval)
    {
        // Expired and Inactive licenses can both be in grace, so a status change alone does not
        // end the grace period; only time past DateExpires plus interval does. Example: expiry at
        // noon with a 2-hour interval gives grace from just after noon to 14:00.
        var inGracePeriod =
            // A valid status (Active, Expired or Inactive)
            Status != LicenseStatus.Unknown &&
            // Is not a revoked license
            Status != LicenseStatus.Revoked &&
            // Is not a suspended license
            Status != LicenseStatus.Suspended &&
            // Is greater than expiry, just honouring the expiry term
            timestamp > DateExpires &&
            // Is not greater than grace period end time
            timestamp <= DateExpires.Add(interval);

        return inGracePeriod;
    }

    /// <summary>
    ///     Checks if there are any validation issues associated with the license.
    /// </summary>
    /// <returns>True if there are validation issues; otherwise, false.</returns>
    public bool HasIssues() => Issues.Count > 0;

    /// <summary>
    ///     Determines whether the license has a specific feature.
    /// </summary>
    /// <param name="key">The key of the feature.</param>
    /// <returns>True if the license has the specified feature; otherwise, false.</returns>
    public bool HasFeature(string key) => Features.Any(x => key.Equals(x.Key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    ///     Determines whether the license has an enabled feature with the specified key.
    /// </summary>
    /// <param name="key">The key of the feature.</param>
    /// <returns>True if the license has the specified feature and it is enabled; otherwise, false.</returns>
    public bool HasEnabledFeature(string key) => Features.Any(x =>
        key.Equals(x.Key, StringComparison.OrdinalIgnoreCase) && x.Enabled);

    /// <summary>
    ///     Determines whether the meter with the specified key exists in the license.
    /// </summary>
    /// <param name="key">The key of the meter.</param>
    /// <returns>True if the meter exists, otherwise false.</returns>
    public bool HasMeter(string key) => Meters.Any(x => key.Equals(x.Key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    ///     Determines whether the specified meter has uses left.
    /// </summary>
    /// <param name="key">The key of the meter.</param>
    /// <returns>True if the meter has been used less than allowed; otherwise, false.</returns>
    public bool HasMeterUses(string key)
    {
        // Find on the ImmutableList returns default(LicenseMeter) rather than null for a struct
        // element when nothing matches, so the null check never fires and a missing key falls
        // through to comparing default Used and Allowed.
        LicenseMeter? meter =
            Meters.Find(x => key.Equals(x.Key, StringComparison.OrdinalIgnoreCase));
        return meter is not null && meter.Value.Used < meter.Value.Allowed;
    }

    /// <summary>
    ///     Determines whether the license meter has the specified key and is not full.
    /// </summary>
    /// <param name="key">The key of the license meter.</param>
    /// <returns>True if the license meter has the specified key and is not full; otherwise, false.</returns>
    public bool CanIncrementMeter(string key)
    {
        var meter = FindMeter(key);
        // Lifted comparison: a missing meter gives null on both sides, and a null comparison is
        // false, so an unknown key cannot be incremented.
        return meter?.Used < meter?.Allowed;
    }

    /// <summary>
    ///     Determines whether the meter can be decremented.
    /// </summary>
    /// <param name="key">The key of the meter.</param>
    /// <returns>True if the meter can be decremented; otherwise, false.</returns>
    public bool CanDecrementMeter(string key)
    {
        var meter = FindMeter(key);
        // Used is unsigned, so decrementing at zero would wrap around to uint.MaxValue. That is
        // why zero is refused here.
        return meter is not null && meter.Value.Used != 0U;
    }

    /// <summary>
    ///     Returns the value of a metadata key or <see cref="LicenseMetadataValue.Empty" /> if not found.
    /// </summary>
    /// <param name="key">The metadata key.</param>
    /// <returns>A <see cref="LicenseMetadataValue" /></returns>
    public LicenseMetadataValue GetMetadata(string key)
    {
        // A default(License) skips the initializers and leaves Metadata null, so this guard keeps
        // lookups from throwing on it.
        if (Metadata is null)
            return LicenseMetadataValue.Empty;

        return !Metadata.TryGetValue(key, out var value) ? LicenseMetadataValue.Empty : value;
    }

    /// <summary>
    ///     Finds the meter with the specified key.
    /// </summary>
    /// <param name="key">The key of the meter.</param>
    /// <returns>A nullable <see cref="LicenseMeter" /> if found; otherwise, null.</returns>
    public LicenseMeter? Meter(string key) => FindMeter(key);

    /// <summary>
    ///     Gets the amount of times the meter has been used.
    /// </summary>
    /// <param name="key">The key of the meter.</param>
    /// <returns>The amount of times the meter has been used.</returns>
    public uint MeterUsed(string key)
    {
        var meter = FindMeter(key);
        // A missing meter reports 0 used, the same as a meter that exists but is unused; call
        // HasMeter to tell them apart.
        return meter == null ? 0 : meter.Value.Used;
    }

    /// <summary>
    ///     Returns the allowed amount of meter uses.
    /// </summary>
    /// <param name="key">The key of the meter.</param>
    /// <returns>The maximum allowed amount of meter uses.</returns>
    public uint MeterAllowed(string key)
    {
        var meter = FindMeter(key);
        // A missing meter reports 0 allowed, which also makes CanIncrementMeter false for it.
        return meter == null ? 0 : meter.Value.Allowed;
    }

    /// <summary>
    /// Casting to LicenseMeter? before FirstOrDefault makes a missing key return null instead of a
    /// default meter that would look like a real entry with zero counts.
    /// </summary>
    private LicenseMeter? FindMeter(string key) =>
        Meters.Where(x => key.Equals(x.Key, StringComparison.OrdinalIgnoreCase))
            .Cast<LicenseMeter?>()
            .FirstOrDefault();
}
