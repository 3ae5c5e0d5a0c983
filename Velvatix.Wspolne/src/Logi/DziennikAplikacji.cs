/*
 * Declares three log levels and a logger with one method each.
 */
namespace Velvatix.Wspolne.Logi;

public enum PoziomLogu { Info, Ostrzezenie, Blad }

public interface IDziennikAplikacji
{
    void Info(string tekst);
    void Ostrzezenie(string tekst);
    void Blad(string tekst);
}
