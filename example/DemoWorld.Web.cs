/*
 * Defines a login feature on the office's contact persons, sets the portal address and adds a
 * portal operator. Adds five contacts of the two clients and gives two of them a login value. For
 * two others it builds a user-info worker and runs AddSlaveWebUser on a user-data worker.
 */
using Soneta.Business.App;
using Soneta.CRM;
using Soneta.Web.Business.Workers.CRM;

/// <summary>The web portal: contact persons of the office's clients, some already holding an account.</summary>
public partial class DemoWorld
{
    public KontaktOsoba Kowalski, Wojcik, Lis, Nowak, Wisniewski;

    partial void AddWeb()
    {
        // The feature must be defined before values are read through Features; until then, reading
        // a value throws.
        Biuro.FeatureDefinitions("KontaktOsoba").Add("PG_Login");
        Biuro.Config<Soneta.Web.Business.Db.WebAuthorizationConfig>().Ogólne.enovaNetUrl = "https://pulpit.biuro.example/";
        var pulpit = Add(Biuro, new Operator { Name = "pulpitKlientaBR", FullName = "Pulpit klienta BR", IsOperatorNet = true });
        Kowalski = Add(Biuro, new KontaktOsoba { Imie = "Jan", Nazwisko = "Kowalski", EMAIL = "jan.kowalski@klos.example", Kontrahent = Kontrahent1 });
        Kowalski.Features["PG_Login"] = "jkowalski";
        Wojcik = Add(Biuro, new KontaktOsoba { Imie = "Tomasz", Nazwisko = "Wójcik", EMAIL = "tomasz.wojcik@tryb.example", Kontrahent = Kontrahent2 });
        Lis = Add(Biuro, new KontaktOsoba { Imie = "Marek", Nazwisko = "Lis", Kontrahent = Kontrahent2 });
        Nowak = Add(Biuro, new KontaktOsoba { Imie = "Anna", Nazwisko = "Nowak", EMAIL = "anna.nowak@klos.example", Kontrahent = Kontrahent1 });
        Nowak.Features["PG_Login"] = "anowak";
        Wisniewski = Add(Biuro, new KontaktOsoba { Imie = "Piotr", Nazwisko = "Wiśniewski", EMAIL = "piotr.wisniewski@tryb@example", Kontrahent = Kontrahent2 });
        foreach (var k in new[] { Nowak, Wisniewski })
        {
            // Only Nowak gets an account name; Wiśniewski's stays null even though AccountExists
            // is set.
            new KontaktWebUserInfoWorker { KontaktOsoba = k, AccountExists = true, AccountName = k == Nowak ? "anowak" : null, LicencjaKBN = true, OperatorEnova = pulpit };
            // The worker uses the contact's own session, which is the office session that Add
            // opened.
            new KontaktWebUserDataWorker { KontaktOsoba = k, Session = k.Session }.AddSlaveWebUser();
        }
    }

    partial void SelectKontakty(Soneta.Business.Context cx) => cx.Set(new[] { Lis, Kowalski, Wojcik, Nowak, Wisniewski });
}
