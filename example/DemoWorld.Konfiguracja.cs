/*
 * Defines five features on the office's database-entry table and fills them for both client
 * entries. Adds a tax office with the matching code to each client database and a contact person
 * of each client in the office. Seeds the registry lookup with the first client's tax number.
 */
using Soneta.Business.Db;
using Soneta.CRM;
using Soneta.EI;

/// <summary>Configuration parameters: the PG_* features of the client databases' entries, their tax offices,
/// a contact person of each client and the registry's data.</summary>
public partial class DemoWorld
{
    partial void AddKonfiguracja()
    {
        Biuro.FeatureDefinitions("DBItem").UnionWith(new[] { "PG_VAT", "PG_FormaOpodatkowania", "PG_US", "PG_NumerRachunkuUS", "PG_NIP" });
        // DBItem1 reuses Kontrahent1's tax number, so the registry entry set below matches it.
        Cechy(DBItem1, true, "Liniowy", "1471", "42 1010 1010 0000 1234 5678 0001", Kontrahent1.NIP);
        Cechy(DBItem2, false, "Ryczałt", "3064", "17 1010 1469 0000 2222 3333 0002", "9512345675");
        Add(Klient1, new UrzadSkarbowy { Kod = "1471", Nazwa = "Urząd Skarbowy Warszawa-Bielany" });
        Add(Klient2, new UrzadSkarbowy { Kod = "3064", Nazwa = "Drugi Urząd Skarbowy w Poznaniu" });
        Add(Biuro, new KontaktOsoba { Imie = "Jan", Nazwisko = "Kłos", Kontrahent = Kontrahent1 });
        Add(Biuro, new KontaktOsoba { Imie = "Anna", Nazwisko = "Tryb", Kontrahent = Kontrahent2 });
        // The registry is static, so it is cleared first and no entry from an earlier world
        // survives.
        DaneZGusConfigSlaveDBWorker.Rejestr.Clear();
        DaneZGusConfigSlaveDBWorker.Rejestr[Kontrahent1.NIP] = ("Piekarnia Kłos Jan Kłos", "ul. Polna 1, 00-950 Warszawa");
    }

    static void Cechy(DBItem dbi, bool vat, string forma, string us, string rachunek, string nip)
    {
        dbi.Features["PG_VAT"] = vat;
        dbi.Features["PG_FormaOpodatkowania"] = forma;
        dbi.Features["PG_US"] = us;
        dbi.Features["PG_NumerRachunkuUS"] = rachunek;
        dbi.Features["PG_NIP"] = nip;
    }
}
