/*
 * Builds five sales invoices in the office database. Each invoice is a VAT register entry with its
 * VAT lines, a transfer receivable due fourteen days after the invoice date, and a trade document
 * linked back to the entry. Both client databases then get the two VAT rates, a bank register and
 * a transfer payment method. SelectDokumenty puts the five invoices into a list's context.
 */
using System;
using Soneta.Business;
using Soneta.Core;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Handel;
using Soneta.Kasa;

/// <summary>Sales invoices of the office to its two clients, paid by transfer to the office's account.</summary>
public partial class DemoWorld
{
    public DokumentHandlowy[] Faktury;

    partial void AddHandel()
    {
        var bank = Add(Biuro, new EwidencjaSP { Symbol = "BANK" });
        bank.Rachunek.Numer.Parse("PL61 1090 1014 0000 0712 1981 2874");
        var przelew = Add(Biuro, new SposobZaplaty { Nazwa = "Przelew", EwidencjaSP = bank });
        // nr gives both the invoice number and the day of the month of its date, so it must stay
        // between 1 and 31. zatwierdzony sets both the register state (approved or buffer) and the
        // document's flag.
        DokumentHandlowy Faktura(int nr, Kontrahent k, bool zatwierdzony, params decimal[] netto)
        {
            var data = new DateTime(2024, 5, nr);
            var ew = Add(Biuro, new SprzedazEwidencja
            {
                Podmiot = k, NumerDokumentu = $"FV/{nr}/2024", Opis = "Obsługa księgowa", DataDokumentu = data,
                DataEwidencji = data, DataOperacji = data, DataWplywu = data, PodlegaVAT = true,
                Stan = zatwierdzony ? StanEwidencji.Zatwierdzony : StanEwidencji.Bufor
            });
            // The first net amount is booked at rate 23 as services, and the second at rate 8 as
            // goods.
            var stawki = new[] { "23", "8" };
            for (int i = 0; i < netto.Length; i++)
            {
                Add(Biuro, new ElemEwidencjiVAT { Ewidencja = ew, Stawka = stawki[i], Netto = netto[i], Rodzaj = i == 0 ? RodzajZakupuVAT.Uslugi : RodzajZakupuVAT.Towary });
                // Adds the gross amount. For invoice 1, 1000 at 23 gives 1230 and 200 at 8 gives
                // 216, which adds up to 1446.
                ew.Wartosc += netto[i] * (100 + int.Parse(stawki[i])) / 100;
            }
            // Created after the loop so that its amount is the full gross value of all lines.
            Add(Biuro, new Naleznosc(ew) { SposobZaplaty = przelew, Kwota = ew.Wartosc, Termin = data.AddDays(14) });
            // Sets the entry's document and the document's entry in one expression, so each points
            // at the other.
            return (DokumentHandlowy)(ew.Dokument = Add(Biuro, new DokumentHandlowy { Numer = ew.NumerDokumentu, Zatwierdzony = zatwierdzony, Kontrahent = k, Ewidencja = ew }));
        }
        Faktury = [Faktura(1, Kontrahent1, true, 1000, 200), Faktura(2, Kontrahent1, true, 400), Faktura(3, Kontrahent1, false, 300),
            Faktura(4, Kontrahent2, true, 500, 100), Faktura(5, Kontrahent2, false, 150)];

        // Klient1: a VAT payer knowing the office, paying from a bank register with an account;
        // Klient2: not a VAT payer, without the office, its method's register has no account.
        Klient1.Config<EwidencjaVatConfig>().Ogólne.FirmaPodlegaVAT = true;
        Add(Klient1, new Kontrahent { Kod = "BIURO", Nazwa = "Biuro Rachunkowe Sp. z o.o.", NIP = "5250001009" });
        // Klient2's empty string gives its bank register no account number.
        foreach (var (db, konto) in new[] { (Klient1, "PL27 1140 2004 0000 3002 0135 5387"), (Klient2, "") })
        {
            Add(db, new DefinicjaStawkiVat { Kod = "23" });
            Add(db, new DefinicjaStawkiVat { Kod = "8" });
            var ew = Add(db, new EwidencjaSP { Symbol = "BANK" });
            ew.Rachunek.Numer.Parse(konto);
            Add(db, new SposobZaplaty { Nazwa = "Przelew", EwidencjaSP = ew });
        }
    }

    partial void SelectDokumenty(Context cx) => cx.Set(Faktury);
}
