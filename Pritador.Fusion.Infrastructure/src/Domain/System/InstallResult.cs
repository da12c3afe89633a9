/*
 * Orleans-serializable install outcome: a success flag, collected API errors and an optional
 * redirect URI.
 */
using Pritador.Fusion.Infrastructure;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.System;

[GenerateSerializer]
public class InstallResult
{
    public InstallResult()
    {
        // Starts empty, so callers can add errors without a null check.
        Errors = new List<ApiError>();
    }
    
    [Id(0)]
    public ICollection<ApiError> Errors { get; set; }
    
    [Id(1)]
    public bool Success { get; set; }
    
    [Id(2)]
    public string? RedirectUri { get; set; }
}
