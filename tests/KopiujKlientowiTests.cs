/*
 * Tests the action that copies approved sales invoices from the office database into each client's
 * database as purchase records, with liabilities and, where the client has an account, an approved
 * bank transfer. Kopiuj builds the worker through Host.Create and calls its Kopiuj method
 * directly, returning the result and the log split into lines without the caption prefix. Each
 * copied source invoice gets a note naming what was created in which client database, while
 * skipped ones keep an empty note.
 */
using System;
using System.IO;
using System.Linq;
using IxmeRa;
using Soneta.Business.App;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Handel;
using Soneta.Kasa;
using Soneta.Routing;
using Xunit;

public class KopiujKlientowiTests
{
    const string Caption = "Kopiuj klientowi...";

    // The licence stand-in hides the action, so the worker is built by the host and called behind the check.
    static (object wynik, string[] log) Kopiuj(DemoWorld world, Action<KopiujKlientowiWorker> set = null)
    {
        // No params callback is passed here; set edits the worker itself afterwards, for example
        // its Dokumenty.
        var w = (KopiujKlientowiWorker)Host.Create(world, Caption);
        set?.Invoke(w);
        object wynik = null;
        var log = Host.Log(() => wynik = w.Kopiuj());
        // Splitting on '\n' and trimming the line end removes the '\r', so whole-line messages can
        // be matched.
        return (wynik, log.Split('\n').Select(l => l.Replace("[" + Caption + "] ", "").TrimEnd()).ToArray());
    }

    static T[] Rows<T>(Database db) => db.Rows.OfType<T>().ToArray();

    [Fact]
    public void Kopiuj_CopiesApprovedInvoicesAsPurchaseRecordsToEachClient()
    {
        var world = Host.Start();
        // The action is hidden on the invoice list, which is why Kopiuj does not go through
        // Host.Run.
        Assert.False(ActionHost.IsVisible(ActionHost.Find(Caption), world.ContextFor(typeof(DokHandlowe))));

        var (wynik, log) = Kopiuj(world);

        Assert.Equal("Operacja zakończona, szczegóły w logu", wynik);
        Assert.Contains("W bazie klienta KLIENT1 utworzono 2 dokumenty i 1 przelew", log);
        Assert.Contains("W bazie klienta KLIENT2 utworzono 1 dokument", log);
        Assert.Equal(["FV/1/2024", "FV/2/2024"], Rows<ZakupEwidencja>(world.Klient1).Select(z => z.NumerDokumentu));
        Assert.All(Rows<ZakupEwidencja>(world.Klient1), z => Assert.Equal("BIURO", z.Podmiot.Kod));
        // Klient2 had no contractor before, so the office is added with its NIP and a default bank
        // account, and the purchase record points to that same row.
        var biuro = Assert.Single(Rows<Kontrahent>(world.Klient2));
        Assert.Equal("5250001009", biuro.NIP);
        Assert.Same(biuro, Assert.Single(Rows<ZakupEwidencja>(world.Klient2)).Podmiot);
        var konto = Assert.Single(Rows<RachunekBankowyKontrahenta>(world.Klient2));
        Assert.True(konto.Domyslne);
        Assert.Equal("PL61109010140000071219812874", konto.Numer);
        Assert.StartsWith(" W bazie klienta KLIENT1 utworzono dokument zakupu i wygenerowano przelew, ", world.Faktury[0].Note);
        Assert.StartsWith(" W bazie klienta KLIENT2 utworzono dokument zakupu, ", world.Faktury[3].Note);
        // The third invoice is not copied, so its note stays empty.
        Assert.Equal("", world.Faktury[2].Note);
    }

    [Fact]
    public void Kopiuj_VatElementsOrValue_TransferOnlyForPaymentsWithAccount()
    {
        var world = Host.Start();
        var (_, log) = Kopiuj(world);

        // Klient1 pays VAT: elements with the client's rate definitions, no value.
        var fv1 = Rows<ZakupEwidencja>(world.Klient1)[0];
        // VAT elements are mapped by rate code to the client's own rate definitions: rates 23 and
        // 8 with nets 1000 and 200.
        Assert.Equal([("23", 1000m), ("8", 200m)], fv1.NagEwidencjiVAT.Elementy.Select(e => (((ElemEwidencjiVATZakup)e).DefinicjaStawki.Kod, e.Netto)));
        // Klient2 does not: the value only.
        var fv4 = Assert.Single(Rows<ZakupEwidencja>(world.Klient2));
        Assert.Equal(723m, fv4.Wartosc);
        Assert.Empty(Rows<ElemEwidencjiVAT>(world.Klient2));

        // One approved transfer in Klient1 paying both liabilities; none in Klient2, whose register has no account.
        var przelew = Assert.Single(Rows<PrzelewBase>(world.Klient1));
        Assert.True(przelew.Zatwierdzony);
        Assert.Equal(Rows<Zobowiazanie>(world.Klient1), przelew.Pozycje.Select(p => p.DokPrzelew));
        // 1938 is the sum of the two Klient1 liabilities the single transfer pays.
        Assert.Equal(1938m, przelew.Kwota);
        Assert.Empty(Rows<PrzelewBase>(world.Klient2));
        Assert.Equal(723m, Assert.Single(Rows<Zobowiazanie>(world.Klient2)).Kwota);
        // Klient2 still gets its 723 liability, only the transfer is skipped and logged.
        Assert.Contains("W bazie klienta KLIENT2 dla dokumentu FV/4/2024, nie przygotowano przelewu, brak numeru rachunku.!", log);
        Assert.DoesNotContain("przelew", world.Faktury[3].Note);
    }

    [Fact]
    public void Kopiuj_SkipsClientWithoutDatabase_DropsDocumentWithLiabilityOrUnknownMethod()
    {
        var world = Host.Start();
        // KLIENT3 has no client database, so fv9 assigned to it can only be logged as skipped.
        var k3 = world.Add(world.Biuro, new Kontrahent { Kod = "KLIENT3", Nazwa = "Sklep Bez Bazy", NIP = "9510000003" });
        var fv9 = world.Add(world.Biuro, new DokumentHandlowy { Numer = "FV/9/2024", Zatwierdzony = true, Kontrahent = k3 });
        // Giving the first invoice's record a liability in the office makes the copy drop that
        // invoice.
        world.Add(world.Biuro, new Zobowiazanie(world.Faktury[0].Ewidencja) { Kwota = 10 });
        // Renaming Klient2's only payment method leaves it without one named Przelew, so its
        // invoice is dropped.
        Rows<SposobZaplaty>(world.Klient2).Single().Nazwa = "Gotówka";

        // The spread builds one array of all fixture invoices plus fv9.
        var (wynik, log) = Kopiuj(world, w => w.Dokumenty = [.. world.Faktury, fv9]);

        Assert.Equal("Operacja zakończona, szczegóły w logu", wynik);
        Assert.Contains("Nie odnaleziono bazy klienta KLIENT3. Należy sprawdzić ustawienia w konfiguracji Pracy na wielu bazach.", log);
        Assert.Contains("Dokument FV/1/2024 został pominiety, ponieważ posiada zobowiązanie.", log);
        Assert.Contains("W bazie klienta KLIENT2 nie ma sposobu zapłaty Przelew, dokument został pominięty!", log);
        Assert.Contains("W bazie klienta KLIENT1 utworzono 1 dokument i 1 przelew", log);
        Assert.Contains("W bazie klienta KLIENT2 nie utworzono dokumentów", log);
        // Dropped records leave no payments or VAT elements behind, and no note on the source.
        Assert.Equal("FV/2/2024", Assert.Single(Rows<ZakupEwidencja>(world.Klient1)).NumerDokumentu);
        // With FV/1 dropped only FV/2's liability and single VAT element remain in Klient1.
        Assert.Single(Rows<Zobowiazanie>(world.Klient1));
        Assert.Single(Rows<ElemEwidencjiVATZakup>(world.Klient1));
        Assert.Empty(Rows<ZakupEwidencja>(world.Klient2));
        Assert.Empty(Rows<Platnosc>(world.Klient2));
        Assert.Equal("", world.Faktury[0].Note);
        Assert.Equal("", world.Faktury[3].Note);
        Assert.Equal("", fv9.Note);

        // Passing only unapproved invoices yields this message and copies nothing.
        Assert.Equal("Nie wybrano żadnych zatwierdzonych dokumentów",
            Kopiuj(world, w => w.Dokumenty = world.Faktury.Where(d => !d.Zatwierdzony).ToArray()).wynik);
    }
}
