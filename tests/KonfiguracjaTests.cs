/*
 * Tests the configuration-parameters import, which reads features of the office's database entries
 * and writes VAT, accounting period, tax office, owner and company stamp settings into each client
 * database. Each test starts a fresh world, may remove feature definitions or change feature
 * values, then runs the action once through Uruchom and checks both the databases and the captured
 * log. In the default world Klient1 succeeds and Klient2 fails, so the action returns the errors
 * message.
 */
using System;
using System.IO;
using System.Linq;
using Soneta.Core;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Kadry;
using Soneta.Ksiega;
using Xunit;

public class KonfiguracjaTests
{
    const string Akcja = "Importuj zbiorczo/Parametry konfiguracyjne";
    const string Bledy = "Podczas wykonywania operacji wystąpiły błędy, szczegóły w logu";

    /// <summary>Runs the job on the world; gives the returned message and the log.</summary>
    static (object Wynik, string Log) Uruchom(DemoWorld world)
    {
        // The result is assigned inside the lambda because Host.Log returns only the captured
        // text.
        object wynik = null;
        var log = Host.Log(() => wynik = Host.Run(world, Akcja));
        return (wynik, log);
    }

    [Fact]
    public void SetsTaxConfigurationOwnerAndRegistryDataInEachDatabase()
    {
        var world = Host.Start();
        var (wynik, log) = Uruchom(world);

        var k1 = world.Klient1;
        Assert.True(k1.Config<EwidencjaVatConfig>().Ogólne.FirmaPodlegaVAT);
        // Last() picks the newest period, the one the import adds.
        Assert.Equal(TypOkresuObrachunkowego.KsiegowyRok, k1.Rows.OfType<OkresObrachunkowy>().Last().Typ);
        Assert.Equal("1471", k1.Config<CRMConfig>().Urzędy.UrządSkarbowy.Kod);
        var pieczatka = k1.Config<CoreConfig>().Firma.Pieczątka;
        Assert.Equal(("7740001454", "Piekarnia Kłos Jan Kłos"), (pieczatka.NIP, pieczatka.Nazwa));
        var wlasciciel = k1.Rows.OfType<Wlasciciel>().Single().Last;
        Assert.Equal(("Jan", "7740001454", "1471"), (wlasciciel.Imie, wlasciciel.NIP, wlasciciel.Podatki.UrzadSkarbowy.Kod));
        // Klient2's import failed, so its VAT flag and stamp name keep their initial values.
        Assert.False(world.Klient2.Config<EwidencjaVatConfig>().Ogólne.FirmaPodlegaVAT);
        Assert.Equal("", world.Klient2.Config<CoreConfig>().Firma.Pieczątka.Nazwa);
        Assert.Contains("Import danych do bazy Klient2 zakończony niepowodzeniem", log);
        Assert.Equal(Bledy, wynik);
    }

    [Theory]
    [InlineData("Progresywny", TypOkresuObrachunkowego.KsiegowyRok, TypProgowPodatkowych.Progresywne)]
    [InlineData("Liniowy", TypOkresuObrachunkowego.KsiegowyRok, TypProgowPodatkowych.Liniowe)]
    [InlineData("Ryczałt", TypOkresuObrachunkowego.KsiegowyKwartał, TypProgowPodatkowych.Progresywne)]
    [InlineData("Karta podatkowa", null, TypProgowPodatkowych.Progresywne)]
    public void TaxFormSetsPeriodTypeAndOwnersThresholds(string forma, TypOkresuObrachunkowego? typ, TypProgowPodatkowych progi)
    {
        var world = Host.Start();
        world.DBItem1.Features["PG_FormaOpodatkowania"] = forma;
        var kpir = world.Klient1.Config<KsiegaConfig>().KPiR;
        // KPiR is first set to the opposite of the expected type so that a change is visible; for
        // "Karta podatkowa" typ is null, KPiR becomes KsiegowyKwartał and must stay so, because
        // oczekiwany then falls back to the current value.
        kpir.Typ = typ == TypOkresuObrachunkowego.KsiegowyKwartał ? TypOkresuObrachunkowego.KsiegowyRok : TypOkresuObrachunkowego.KsiegowyKwartał;
        var oczekiwany = typ ?? kpir.Typ;

        Uruchom(world);

        Assert.Equal(oczekiwany, kpir.Typ);
        var okres = world.Klient1.Rows.OfType<OkresObrachunkowy>().Last();
        Assert.Equal(oczekiwany, okres.Typ);
        // The new period spans 12 months for a year type or 3 for a quarter, ending one day before
        // Od plus that many months.
        Assert.Equal(okres.Od.AddMonths(oczekiwany == TypOkresuObrachunkowego.KsiegowyRok ? 12 : 3).AddDays(-1), okres.Do);
        Assert.Equal(progi, world.Klient1.Rows.OfType<Wlasciciel>().Single().Last.Podatki.TypProgow);
    }

    [Fact]
    public void MissingFeatureDefinitionIsLoggedAndItsStepSkipped()
    {
        var world = Host.Start();
        // Removing these two definitions must skip only the tax office and tax form steps; the VAT
        // flag below shows later steps still run.
        world.Biuro.FeatureDefinitions("DBItem").ExceptWith(new[] { "PG_US", "PG_FormaOpodatkowania" });
        var okresy = world.Klient1.Rows.OfType<OkresObrachunkowy>().Count();

        var (wynik, log) = Uruchom(world);

        Assert.Contains("Nie zdefiniowano cechy PG_US!", log);
        Assert.Contains("Nie zdefiniowano cechy PG_FormaOpodatkowania!", log);
        Assert.Null(world.Klient1.Config<CRMConfig>().Urzędy.UrządSkarbowy);
        // The period count is unchanged because the tax form step, which adds a period, was
        // skipped.
        Assert.Equal(okresy, world.Klient1.Rows.OfType<OkresObrachunkowy>().Count());
        Assert.Null(world.Klient1.Rows.OfType<Wlasciciel>().Single().Last.Podatki.UrzadSkarbowy);
        Assert.True(world.Klient1.Config<EwidencjaVatConfig>().Ogólne.FirmaPodlegaVAT);
        Assert.Equal(Bledy, wynik);
    }

    [Fact]
    public void EntryWithoutNipFeatureOrClientIsReported_ClientsNipUsedOtherwise()
    {
        var world = Host.Start();
        // Without the PG_NIP definition Klient1 takes the NIP from its client; clearing DBItem2's
        // client leaves Klient2 with no source at all.
        world.Biuro.FeatureDefinitions("DBItem").Remove("PG_NIP");
        world.DBItem2.Client = null;

        var (wynik, log) = Uruchom(world);

        Assert.Equal("7740001454", world.Klient1.Config<CoreConfig>().Firma.Pieczątka.NIP);
        Assert.Equal("7740001454", world.Klient1.Rows.OfType<Wlasciciel>().Single().Last.NIP);
        Assert.Contains("Klient2 zakończony niepowodzeniem.", log);
        Assert.Contains("W bazie brak określonego klienta lub cechy PG_NIP", log);
        // Matching the line ending checks the short form of the message, the one without the
        // feature clause.
        Assert.Contains("W bazie brak określonego klienta" + Environment.NewLine, log);
        Assert.Equal("", world.Klient2.Config<CoreConfig>().Firma.Pieczątka.NIP);
        Assert.Empty(world.Klient2.Rows.OfType<Wlasciciel>());
        Assert.Equal(Bledy, wynik);
    }

    [Theory]
    [InlineData("7740001455", "Nieprawidłowy numer NIP")]
    [InlineData("9512345675", "Nie znaleziono w rejestrze")]
    public void RegistryReportsWrongOrUnknownNip(string nip, string blad)
    {
        var world = Host.Start();
        // The first value fails NIP validation, the second is valid but not found in the registry;
        // either way Klient1 fails and its stamp name stays empty.
        world.DBItem1.Features["PG_NIP"] = nip;

        var (_, log) = Uruchom(world);

        // A failure is logged as the database line followed by the caption in brackets, two
        // spaces, a dash and the message.
        Assert.Contains("Import danych do bazy Klient1 zakończony niepowodzeniem." + Environment.NewLine
            + "[Importuj zbiorczo parametry konfiguracyjne]  - " + blad, log);
        Assert.Equal("", world.Klient1.Config<CoreConfig>().Firma.Pieczątka.Nazwa);
    }
}
