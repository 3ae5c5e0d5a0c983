namespace Velvatix.Wspolne.Licencja;

/// <summary>
/// Values are numbered 0 to 7 in declaration order, so Ok is the default value; Niewazna was added last
/// so the earlier values keep their numbers.
/// </summary>
public enum StanLicencji { Ok, BrakKlucza, BrakPolaczenia, KluczNieznany, Wygasla, BrakWolnychAktywacji, Blad, Niewazna }
