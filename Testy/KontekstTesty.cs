/*
 * Checks that the shared context accepts repeated initialisation with the same application object
 * but throws for a different one.
 */
using Velvatix.Wspolne;

namespace Testy;

public class KontekstTesty
{
    [Fact]
    public void Zainicjuj_UstawiaAplikacje_InnyObiektOdrzuca()
    {
        Srodowisko.Zainicjuj();
        Assert.True(VelvatixKontekst.Zainicjowano);
        Assert.Same(Srodowisko.Aplikacja, VelvatixKontekst.Aplikacja);
        Srodowisko.Zainicjuj();
        Assert.Throws<InvalidOperationException>(() => VelvatixKontekst.Zainicjuj(Srodowisko.Aplikacja with { Nazwa = "Inna" }));
    }
}
