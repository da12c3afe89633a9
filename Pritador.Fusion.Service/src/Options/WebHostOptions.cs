/*
 * Web host settings; allowed hosts default to the two localhost names, separated by a semicolon.
 */
namespace Pritador.Fusion.Service.Options
{
    public class WebHostOptions
    {
        public string AllowedHosts { get; set; } = "localhost;127.0.0.1";

        public KestrelOptions Kestrel { get; set; }
    }
}
