/*
 * Adapts the application logging interface to channel logs: each level call becomes a formatted
 * line in the monthly file of the Aplikacja channel.
 */
namespace Velvatix.Wspolne.Logi;

/// <summary>Dzienniki kanalowe jako <see cref="IDziennikAplikacji"/> (kanal "aplikacja").</summary>
public sealed class DziennikKanalowy : IDziennikAplikacji
{
    public void Info(string tekst) => Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Info, tekst);
    public void Ostrzezenie(string tekst) => Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie, tekst);
    public void Blad(string tekst) => Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Blad, tekst);
}
