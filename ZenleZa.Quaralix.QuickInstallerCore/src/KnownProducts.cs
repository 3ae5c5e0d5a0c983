/*
 * Maps each Product value to its display name, the MSI component code of its launcher and the name
 * used for its shortcut folder and arguments. LauncherSupport uses the component code to find
 * where the launcher is installed.
 */
using System;
using System.Collections.Generic;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    internal static class KnownProducts
    {
		internal const string ComponentCodeInsLauncherNexo = "{F448FB2E-8EB5-4A69-B42E-3F779DA8B212}";
		internal const string ComponentCodeInsLauncherKiP2 = "{EE7B408F-581F-4AF7-B1ED-BCBE41F6ED70}";
		internal const string ComponentCodeInsLauncherNexoAlfa = "{AB4037F2-EF36-4B34-B305-599FEA21C9E8}";
		
		private static Dictionary<Product, ProductInfo> _products = new Dictionary<Product, ProductInfo>
		{ 
			{ Product.Nexo, new ProductInfo 
				{ Name = "ZenleZa nexo",
					ComponentCode = ComponentCodeInsLauncherNexo,
					ShortcutProductName = "nexo"
				} 
			},
			{ Product.Navireo, new ProductInfo 
				{ Name = "ZenleZa Kadry i Płace 2",
					ComponentCode = ComponentCodeInsLauncherKiP2,
					ShortcutProductName = "Navireo"}
			},
			{ Product.NexoAlfa, new ProductInfo 
				{ Name = "ZenleZa nexo ALFA",
					ComponentCode = ComponentCodeInsLauncherNexoAlfa,
					ShortcutProductName = "NexoAlfa"}
			}
		};

		internal static ProductInfo GetProductInfo(Product product)
        {
            // Only the three listed values are known; any other Product value throws
            // ArgumentException.
            if (_products.TryGetValue(product, out var prodInfo))
                return prodInfo;

            throw new ArgumentException($"Nieznany produkt: {product}");
        }
	}
}
