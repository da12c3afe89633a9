/*
 * Security settings; the session timeout defaults to two hours.
 */
using System;

namespace Pritador.Fusion.Service.Options
{
    public class SecurityOptions
    {
        public TimeSpan SessionTimeout { get; set; } = TimeSpan.FromHours(2);
    }
}
