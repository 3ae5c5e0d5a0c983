/*
 * Maps the product switches in InstallationConfig to a Product value. KiP2 wins over Alfa, and
 * with neither set the default product is returned. A null config throws ArgumentNullException.
 */
using System;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    internal static class InstallationConfigExtensions
    {
        internal static Product DetermineProduct(this InstallationConfig config)
        {
            ArgumentNullException.ThrowIfNull(config, nameof(config));

            if (config.KiP2)
            {
                return Product.Navireo;
            }
            else if (config.Alfa)
            {
                return Product.NexoAlfa;
            }
            else
            {
                return Product.Nexo;
            }
        }
    }
}
