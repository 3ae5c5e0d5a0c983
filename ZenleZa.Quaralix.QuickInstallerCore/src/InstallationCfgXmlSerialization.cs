/*
 * Reads the installer configuration XML in one forward pass and copies each recognised element
 * into an InstallationConfig. Elements are matched by name wherever they appear and unknown ones
 * are skipped, so their order does not matter and a repeated element overwrites the earlier value.
 * Simple elements are read as text, while the Skroty and AssemblyInfo subtrees go through
 * XmlSerializer.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Xml = ZenleZa.Quaralix.QuickInstallerCore.Xml;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
	internal static class InstallationCfgXmlSerialization
	{
		internal static void LoadXml(Stream xmlStream, InstallationConfig cfg)
		{
			using (var reader = new XmlTextReader(xmlStream))
			{
				// With no resolver, external resources that the document references are not
				// fetched.
				reader.XmlResolver = null;
				while (reader.Read())
				{
					// IsStartElement first moves to the next content node, skipping whitespace and
					// comments, so the name checks below see the element the reader now stands on.
					if (!reader.IsStartElement())
					{
						continue;
					}
					else if (reader.Name == XmlElementNames.TekstPowitalny)
					{
						// ReadString returns the element's text content, which is empty for an
						// empty element such as <TekstPowitalny/>.
						cfg.WelcomeText = reader.ReadString();
					}
					else if (reader.Name == XmlElementNames.UtworzSkrotNaPulpicie)
					{
						// Content must be an xsd:boolean (true, false, 1, 0). Anything else throws
						// and stops loading. ReadString leaves the reader on the end tag, so the next
						// element is not skipped when it follows without whitespace.
						cfg.CreateDesktopShortcut = XmlConvert.ToBoolean(reader.ReadString());
					}
					else if (reader.Name == XmlElementNames.UtworzSkrotWMenuStart)
					{
						cfg.CreateMenuStartShortcut = XmlConvert.ToBoolean(reader.ReadString());
					}
					else if (reader.Name == XmlElementNames.DostawcaInfo)
					{
						cfg.ProviderInfo = reader.ReadString();
					}
					else if (reader.Name == XmlElementNames.Pakiet)
					{
						cfg.PackagePath = reader.ReadString();
					}
					else if (reader.Name == XmlElementNames.Tytul)
					{
						cfg.Title = reader.ReadString();
					}
					else if (reader.Name == XmlElementNames.KiP2)
					{
						cfg.KiP2 = XmlConvert.ToBoolean(reader.ReadString());
					}
					else if (reader.Name == XmlElementNames.Alfa)
					{
						cfg.Alfa = XmlConvert.ToBoolean(reader.ReadString());
					}
					else if (reader.Name == XmlElementNames.WymaganyRestart)
					{
						cfg.RequireRestart = XmlConvert.ToBoolean(reader.ReadString());
					}
					else if (reader.Name == XmlElementNames.PlikLogo)
					{
						cfg.LogoPath = reader.ReadString();
					}
					else if (reader.Name == XmlElementNames.PlikLicencji)
					{
						cfg.LicencePath = reader.ReadString();
					}
					else if (reader.Name == XmlElementNames.Skroty)
					{
						Xml.Skrot[] skroty = null;
						// ReadSubtree limits deserialization to the Skroty element. Disposing it
						// leaves the outer reader on the Skroty end tag, so the loop goes on after
						// the subtree instead of matching its children.
						using (var skrotyReader = reader.ReadSubtree())
						{
							// The explicit root lets the serializer read an array whose root
							// element is named Skroty rather than its default array root name.
							var ser = new XmlSerializer(typeof(Xml.Skrot[]), new XmlRootAttribute("Skroty"));

							skroty = ser.Deserialize(skrotyReader) as Xml.Skrot[];
						}
						// When the cast yields null, Shortcuts becomes null and replaces any
						// earlier value.
						cfg.Shortcuts = skroty;
					}
					else if (reader.Name == XmlElementNames.AssemblyInfo)
					{
						using (var assemblyInfoReader = reader.ReadSubtree())
						{
							var ser = new XmlSerializer(typeof(Xml.AssemblyInfo), new XmlRootAttribute(XmlElementNames.AssemblyInfo));
							// Unlike Shortcuts, AssemblyInfo is replaced only on a successful
							// cast, so otherwise the object created by the InstallationConfig
							// constructor remains.
							if (ser.Deserialize(assemblyInfoReader) is Xml.AssemblyInfo assemblyInfo)
							{
								cfg.AssemblyInfo = assemblyInfo;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Compared against reader.Name, which is case-sensitive and includes any namespace prefix.
		/// </summary>
		private static class XmlElementNames
		{
			internal const string Alfa = "Alfa";
			internal const string AssemblyInfo = "AssemblyInfo";
			internal const string DostawcaInfo = "DostawcaInfo";
			internal const string KiP2 = "KiP2";
			internal const string Pakiet = "Pakiet";
			internal const string PlikLicencji = "PlikLicencji";
			internal const string PlikLogo = "PlikLogo";
			internal const string Skroty = "Skroty";
			internal const string TekstPowitalny = "TekstPowitalny";
			internal const string Tytul = "Tytul";
			internal const string UtworzSkrotNaPulpicie = "UtworzSkrotNaPulpicie";
			internal const string UtworzSkrotWMenuStart = "UtworzSkrotWMenuStart";
			internal const string WymaganyRestart = "WymaganyRestart";
		}
	}

}
