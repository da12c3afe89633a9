using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Auth;
using Pritador.Fusion.Service.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Orleans.Runtime;
using Polly;
using System.Collections.Concurrent;
using System.Reflection;

namespace Pritador.Fusion.Service.Filters
{
    /// <summary>
    /// Predicates requests for authorization tokens, and performs authorization validation
    /// on grain calls made with an authorization token attached.
    /// </summary>
    public sealed class AuthFilter : IIncomingGrainCallFilter
    {
        private IOptionsMonitor<ServiceOptions> _serviceOptions;
        private ILogger<AuthFilter> _log;
        private TimeProvider _timeProvider;

        public AuthFilter(IOptionsMonitor<ServiceOptions> serviceOptions, ILogger<AuthFilter> logger, TimeProvider timeProvider)
        {
            _serviceOptions = serviceOptions;
            _log = logger;
            _timeProvider = timeProvider;
            // Each filter instance keeps its own cache, and entries are only ever added, never
            // evicted.
            AttributeCache = new ReflectionCache();
        }

        private ReflectionCache AttributeCache { get; }

        public async Task Invoke(IIncomingGrainCallContext context)
        {
            // Ignore all of the authz code if the system is not configured.
            if (!_serviceOptions.CurrentValue.Setup)
            {
                await context.Invoke();
                return;
            }

            // ImplementationMethod is the method on the grain class, so the attribute must be
            // declared there. Methods without it run with no authorization check.
            AuthorizeAttribute authorizeAttribute = AttributeCache.GetAttribute<AuthorizeAttribute>(context.ImplementationMethod);

            if (authorizeAttribute is null)
            {
                await context.Invoke();
                return;
            }

            AccessToken? accessToken = (AccessToken?)RequestContext.Get("AccessToken");

            if(accessToken is null)
            {
                await context.Invoke();
                return;
            }
            
            // Authorization failures are ApiException and propagate without logging. Any other
            // exception, including one thrown by the grain call itself, is logged at trace level
            // and rethrown.
            try
            {
                Authorize(accessToken, authorizeAttribute);

                await context.Invoke();

                return;
            }
            catch (ApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.LogTrace(ex, "Unhandled exception in authorization filter");
                throw;
            }
        }

        private void Authorize(AccessToken accessToken, AuthorizeAttribute authorizeAttribute)
        {
            bool IsTimestampValid()
            {
                // A token with no expiry never lapses, and its IssuedAt is not checked. Otherwise
                // both bounds are inclusive: for a token issued 10:00 and expiring 11:00, a call
                // at 11:00 passes and one at 11:00:01 fails.
                if (accessToken.ExpiresAt == null)
                    return true;

                // Check if issue date is in range
                DateTimeOffset now = _timeProvider.GetUtcNow();
                return now <= accessToken.ExpiresAt && now >= accessToken.IssuedAt;
            }

            bool HasAccess()
            {
                // Only an attribute with Admin set demands an admin token. Any token passes other
                // Authorize methods.
                return authorizeAttribute == null || authorizeAttribute.Admin == false || accessToken.Admin;
            }

            // Time is checked before role, so an expired admin token gets code 00001 rather than
            // 00009.
            if (!IsTimestampValid())
                throw UnauthorizedException();

            if (!HasAccess())
                throw ForbiddenException();
        }

        private static ApiException ForbiddenException()
        {
            return new ApiExceptionBuilder()
                .Code("00009")
                .Message("Forbidden").Build();
        }

        private static ApiException UnauthorizedException()
        {
            return new ApiExceptionBuilder()
                .Code("00001")
                .Message("Unauthorized").Build();
        }

        /// <summary>
        /// Implements reflection caching for derived <see cref="Attribute"/> instances.
        /// </summary>
        private class ReflectionCache
        {
            /// <summary>
            /// Identifies the name of a method and the Type it is declared on.
            /// </summary>
            /// <param name="TypeName">The type name.</param>
            /// <param name="MethodName">The method name.</param>
            private record MethodId(string TypeName, string MethodName);

            /// <summary>
            /// Caches <see cref="Attribute">attributes</see> by their corresponding <see cref="MethodInfo"/> instance.
            /// </summary>
            /// <returns>A concurrent dictionary that supports lookups between <see cref="MethodId">method identifiers</see>
            /// and <see cref="Attribute">attribute declarations</see>.</returns>
            private ConcurrentDictionary<MethodId, Attribute> Attributes { get; } = [];

            /// <summary>
            /// Gets an <see cref="Attribute"/> of the specified type <typeparamref name="T"/> if
            /// one is present on the specified <see cref="MethodInfo">method</see>.
            /// </summary>
            /// <typeparam name="T">The type of attribute to seek on the method.</typeparam>
            /// <param name="methodInfo">The method to scan.</param>
            /// <returns>The desired <see cref="Attribute"/> instance if present, otherwise default.</returns>
            public T GetAttribute<T>(MethodInfo methodInfo) where T : Attribute
            {
                MethodId key = new(methodInfo.DeclaringType!.FullName!, methodInfo.Name);

                if (Attributes.TryGetValue(key, out Attribute? value))
                    return value as T;

                // Misses are not stored, so methods without the attribute are scanned again on
                // every call.
                value = methodInfo.GetCustomAttribute<T>();

                if (value is null)
                    return default(T);

                // Concurrent first calls may both scan. TryAdd keeps the first value, and the
                // other callers return their own equivalent result.
                Attributes.TryAdd(key, value);

                return value as T;
            }
        }
    }
}
