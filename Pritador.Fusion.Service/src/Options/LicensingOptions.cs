/*
 * Holds the product name and product id used for licensing.
 */
namespace Pritador.Fusion.Service.Options
{
    public class LicensingOptions
    {
        public string Product { get; set; }
        public string ProductId { get; set; }
    }
}
