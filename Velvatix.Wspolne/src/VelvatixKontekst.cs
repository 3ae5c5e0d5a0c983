using System;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne;

/// <summary>
/// Miejsce, w ktorym biblioteka trzyma opis aplikacji ustawiony przez <see cref="Zainicjuj"/>.
/// </summary>
public static class VelvatixKontekst
{
    /// <summary>
    /// Stays null until Zainicjuj runs, and Zresetuj sets it back to null.
    /// </summary>
    private static VelvatixAplikacja? _aplikacja;

    /// <summary>
    /// Opis aplikacji; przed inicjacja zglasza wyjatek.
    /// </summary>
    public static VelvatixAplikacja Aplikacja
        => _aplikacja ?? throw new InvalidOperationException(
            "Velvatix.Wspolne nie jest zainicjowane - wywolaj VelvatixKontekst.Zainicjuj(new VelvatixAplikacja { ... }) na poczatku Main.");

    /// <summary>
    /// Czy opis aplikacji zostal juz ustawiony.
    /// </summary>
    public static bool Zainicjowano => _aplikacja is not null;

    /// <summary>
    /// Ustawia opis aplikacji. Ponowne wywolanie z tym samym obiektem jest dozwolone,
    /// z innym obiektem zglasza wyjatek.
    /// </summary>
    public static void Zainicjuj(VelvatixAplikacja aplikacja)
    {
        ArgumentNullException.ThrowIfNull(aplikacja);
        // Compares by reference, not by record value equality, so a separate object with identical
        // values still throws; repeat calls must pass the same instance.
        if (_aplikacja is not null && !ReferenceEquals(_aplikacja, aplikacja))
            throw new InvalidOperationException("Velvatix.Wspolne jest juz zainicjowane.");
        _aplikacja = aplikacja;
    }

    /// <summary>Tylko testy.</summary>
    internal static void Zresetuj() => _aplikacja = null;
}
