namespace Velvatix.Wspolne.Licencja;

/// <summary>Wynik kontroli licencji z komunikatem gotowym do pokazania.</summary>
public sealed record WynikLicencji(
    StanLicencji Stan, DateTime? WazneDo, string Komunikat,
    int? PozostaleAktywacje = null, int? ZakupioneAktywacje = null)
{
    public bool Ok => Stan == StanLicencji.Ok;
}
