namespace Velvatix.Wspolne.Licencja;

/// <summary>
/// Values are numbered 0 to 6 in declaration order, so Ok is the default value.
/// </summary>
public enum StanLicencji { Ok, BrakKlucza, BrakPolaczenia, KluczNieznany, Wygasla, BrakWolnychAktywacji, Blad }
