/*
 * Maps an XML element with two string attributes and one PlikIkony child element, for use with XML
 * serialization.
 */
using System;
using System.Xml.Serialization;

namespace ZenleZa.Quaralix.QuickInstallerCore.Xml;

[Serializable]
[XmlRoot(Namespace = "", IsNullable = false)]
public class Skrot
{
    [XmlAttribute] public string NazwaScenariusza { get; set; }

    [XmlAttribute] public string Opis { get; set; }

    [XmlElement("PlikIkony")] public string PlikIkony { get; set; }
}
