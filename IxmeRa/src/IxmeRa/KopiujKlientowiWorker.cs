/*
 * Copies approved sales documents into their clients' databases as purchase VAT register entries,
 * working through one client database per contractor. Kopiuj groups the selected documents by
 * contractor and finds the linked database for each group. In that database it finds or creates a
 * contractor for this company, then adds one purchase entry per sales entry, with dates, VAT
 * elements or value, and payments turned into liabilities. When requested, it runs transfer
 * calculation on the new entries and approves the transfers it gets back. Notes on the source
 * documents record the outcome, and Params supplies the definition and the transfer flag.
 */
#pragma warning disable CS0618 // Type or member is obsolete
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.EwidencjaVat;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Business.Licence;
using Soneta.Core;
using Soneta.Core.Config;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Kasa;
using Soneta.Tools;
using Soneta.Types;

[assembly: Worker(typeof(IxmeRa.KopiujKlientowiWorker), typeof(DokHandlowe))]

namespace IxmeRa
{
    public class KopiujKlientowiWorker
    {
        /// <summary>
        /// Used both as the action caption and as the log name.
        /// </summary>
        const string WORKER_NAME = "Kopiuj klientowi...";
        [Context]
        public DokumentHandlowy[] Dokumenty { get; set; }

        [Context]
        public Params Prms { get; set; }

        /// <summary>
        /// Dialog parameters for the action; Priority sets the order of the fields.
        /// </summary>
        public class Params : ContextBase
        {
            /// <summary>
            /// Defaults to true, so transfers are prepared unless the user clears the option.
            /// </summary>
            bool przygotujPrzelewy = true;
            public Params(Context ctx) : base(ctx) { }

            [Priority(10)]
            [Caption("Definicja dokumentu")]
            public DefinicjaDokumentu Definicja { get; set; }

            /// <summary>
            /// Supplies the choices for Definicja from the source session's SprzedazFaktura
            /// definitions; Kopiuj later maps the chosen one into each client database by its
            /// Symbol.
            /// </summary>
            public object GetListDefinicja()
            {
                return Session.GetCore().DefDokumentow.WgTypu[TypDokumentu.SprzedazFaktura] ;
            }

            [Priority(20)]
            [Caption("Przygotuj przelewy")]
            public bool PrzygotujPrzelewy
            {
                get { return przygotujPrzelewy; } 
                // OnChanged tells the context that the parameter changed.
                set { przygotujPrzelewy = value;  OnChanged(); }
            }
        }

        [Action(WORKER_NAME, Mode = ActionMode.SingleSession | ActionMode.Progress)]
        public object Kopiuj()
        {
            Log log = new Log(WORKER_NAME, true);
            log.WriteLine("Start: {0:G}", DateTime.Now);
            // Unapproved documents are dropped, and each contractor becomes one tuple of the
            // contractor and its documents; for example, three approved documents for A and one
            // for B give two groups.
            var grupyPoKontrahencie = Dokumenty
                                        .Where(d => d.Zatwierdzony) // Nie kopiujemy niezatwierdzonych
                                        .GroupBy(d => d.Kontrahent)
                                        .Select(g => (g.Key, Dokumenty: g.ToList()))
                                        .ToList();

            // With no approved documents, the action returns at once without opening a
            // transaction.
            if (grupyPoKontrahencie.Count == 0) {
                return "Nie wybrano żadnych zatwierdzonych dokumentów";
            }

            var s1 = Prms.Session;
            // The source company's stamp NIP and name identify this office inside each client
            // database.
            var firma = s1.GetCore().Config.Firma;
            // The outer transaction is committed once per client group, and the session is saved
            // after the last one, so the changes to Note on the source documents are kept.
            using (ITransaction kt = Prms.Session.Logout(true)) {
                foreach (var grupaKontrahent in grupyPoKontrahencie) {
                    // The contractor is the key for finding its linked database; a contractor with
                    // no DBItem is logged and its group is skipped.
                    DBItem dBItem = s1.GetBusiness().DBItems.WgClient[grupaKontrahent.Key].GetFirst();
                    if (dBItem == null) {
                        log.WriteLine("Nie odnaleziono bazy klienta {0}. Należy sprawdzić ustawienia w konfiguracji Pracy na wielu bazach.", grupaKontrahent.Key);
                        continue;
                    }

                    // Opens the client database; Init must run before its Session is used.
                    using (DBItemContext dbic = new(dBItem)) {
                        dbic.Init(null);
                        var s2 = dbic.Session;
                        // When no definition was chosen this stays null and new entries keep their
                        // default definition.
                        var defDokumentu = Prms.Definicja == null ? null : s2.GetCore().DefDokumentow.WgSymbolu[Prms.Definicja.Symbol];
                        // Maps each new purchase entry to its source document, so that transfer
                        // positions can later annotate the right source document.
                        Dictionary<ZakupEwidencja, DokumentHandlowy> nowyDokZrodlowy = []; // Tu będą parki
                        List<PrzelewBase> przelewy;
                        // All purchase entries for one client are created in this transaction and
                        // committed once after the document loop.
                        using (ITransaction kt2 = s2.Logout(true)) {
                            // Znajdź odpowiednik mojej firmy w bazie klienta
                            var kontrahent = s2.GetCRM().Kontrahenci.WgNIP[firma.Pieczątka.NIP].GetFirst();
                            if (kontrahent == null) {
                                log.WriteLine("W bazie klienta {0} nie ma kontrahenta odpowiadającego biuru rachunkowemu, zostanie on utworzony automatycznie.", 
                                              dbic.DBItem.Client);
                                kontrahent = s2.AddRow(new Kontrahent());
                                kontrahent.NIP = firma.Pieczątka.NIP;
                                kontrahent.Nazwa = firma.Pieczątka.Nazwa;
                            }
                            
                            // Przepisujemy dokumenty handlowe z żródłowej bazy
                            foreach (var dHz in grupaKontrahent.Dokumenty) {
                                // Only documents whose register entry is a SprzedazEwidencja are
                                // copied; others are passed over without a log line.
                                if (dHz.Ewidencja is SprzedazEwidencja ewSprzedaz) {
                                    var ewZakup = s2.AddRow(new ZakupEwidencja());
                                    if (defDokumentu != null) ewZakup.Definicja = defDokumentu; 
                                    ewZakup.Podmiot = kontrahent;

                                    ewZakup.NumerDokumentu = ewSprzedaz.NumerDokumentu;
                                    ewZakup.Opis = ewSprzedaz.Opis;

                                    ewZakup.DataDokumentu = ewSprzedaz.DataDokumentu;   // przepisanie z dokumentu sprzedaży na koncie klienta
                                    ewZakup.DataEwidencji = ewSprzedaz.DataEwidencji;   // przepisanie z dokumentu sprzedaży na koncie klienta
                                    ewZakup.DataOperacji  = ewSprzedaz.DataOperacji;    // przepisanie z dokumentu sprzedaży na koncie klienta
                                    ewZakup.DataWplywu    = ewSprzedaz.DataWplywu;      // przepisanie z dokumentu sprzedaży na koncie klienta

                                    // Whether the entry is subject to VAT comes from the client
                                    // database's configuration, not from the source.
                                    ewZakup.PodlegaVAT = s2.GetEwidencjaVat().Config.Ogólne.FirmaPodlegaVAT;
                                    if (ewZakup.PodlegaVAT) {
                                        var nagEw = ewZakup.NagEwidencjiVAT;
                                        foreach (var el in ewSprzedaz.NagEwidencjiVAT.Elementy) {
                                            var elW = s2.AddRow(new ElemEwidencjiVATZakup(ewZakup));
                                            // The client's rate definition is looked up by the
                                            // string form of the source rate.
                                            elW.DefinicjaStawki = s2.GetCore().DefStawekVat.WgKodu[el.Stawka.ToString()];
                                            elW.Netto = el.Netto;
                                            elW.Rodzaj = el.Rodzaj;
                                        }
                                    } else {
                                        ewZakup.Wartosc = ewSprzedaz.Wartosc;
                                    }

                                    // The entry's first existing payment is deleted, and each
                                    // source payment is then recreated as a liability.
                                    var pl = ewZakup.Platnosci.GetFirst();
                                    pl.Delete();
                                    bool pominiety = false;
                                    foreach (var platnoscZ in ewSprzedaz.Platnosci) {
                                        // Na ten moment akceptujemy tylko należności
                                        if (platnoscZ is not Naleznosc naleznosc) {
                                            log.WriteLine("Dokument {0} został pominiety, ponieważ posiada zobowiązanie.", dHz);
                                            ewZakup.Delete();
                                            pominiety = true;
                                            break;
                                        }
                                        // Account numbers are compared in plain form; the matching
                                        // or newly added contractor account is marked as default.
                                        var nrRach = naleznosc.EwidencjaSP.Rachunek.Numer.ToPlain();
                                        var kr = kontrahent.Rachunki.FirstOrDefault(p => p.Rachunek.Numer.ToPlain() == nrRach);
                                        if (kr == null) {
                                            kr = s2.AddRow(new RachunekBankowyKontrahenta(kontrahent));
                                            kr.Rachunek.Numer.Parse(naleznosc.EwidencjaSP.Rachunek.Numer.ToPlain());
                                            kr.Domyslne = true;
                                        } else {
                                            kr.Domyslne = true;
                                        }

                                        var z = s2.AddRow(new Zobowiazanie(ewZakup));
                                        // The payment method is matched by name; when the client
                                        // database lacks it, the entry is deleted and the document
                                        // skipped.
                                        var sz = s2.GetKasa().SposobyZaplaty.WgNazwy[naleznosc.SposobZaplaty.Nazwa];
                                        if (sz == null) {
                                            log.WriteLine("W bazie klienta {0} nie ma sposobu zapłaty {1}, dokument został pominięty!",
                                                          dbic.DBItem.Client, naleznosc.SposobZaplaty.Nazwa);
                                            ewZakup.Delete();
                                            pominiety = true;
                                            break;
                                        }

                                        z.SposobZaplaty = sz;
                                        z.Kwota = naleznosc.Kwota;
                                        z.Termin = naleznosc.Termin;
                                        // A missing account number is only logged here; such
                                        // entries are left out of transfer calculation by the
                                        // filter on DokEwidencji.
                                        if (Prms.PrzygotujPrzelewy && z.EwidencjaSP.Rachunek.Numer.IsEmpty) {
                                            log.WriteLine("W bazie klienta {0} dla dokumentu {1}, nie przygotowano przelewu, brak numeru rachunku.!",
                                                dbic.DBItem.Client, ewSprzedaz.Dokument);
                                            continue; // Nie przygotuj przelewu, jeśli brak numeru rachunku 
                                        }
                                    }
                                    // Skipped documents are neither annotated nor added to the
                                    // map.
                                    if (pominiety) continue;
                                    var konfigKasa = s2.GetKasa();
                                    // The entry is approved only when payment settlement in the
                                    // buffer is switched off in the client database.
                                    if (!konfigKasa.Config.Ogólne.RozliczaniePlatnosciWBuforze) {
                                        ewZakup.Stan = StanEwidencji.Zatwierdzony;
                                    }
                                    // Changes the source document in the outer session, which is
                                    // saved at the end.
                                    dHz.Note += $" W bazie klienta {dbic.DBItem.Client} utworzono dokument zakupu";
                                    nowyDokZrodlowy.Add(ewZakup, dHz);
                                }
                            }
                            kt2.Commit();
                        }

                        // Przygotuj przelewy
                        przelewy = [];
                        if (Prms.PrzygotujPrzelewy) {
                            // Calculates transfers from the source register entries, by payment
                            // due date, using only entries whose payments all have an account
                            // number; an entry with one payment lacking an account is left out
                            // entirely.
                            var npw = new NaliczaniePrzelewowEwidencjaWorker();
                            var cnfgPrzelew = new NaliczaniePrzelewowCore.Params(dbic.Context) {
                                ZEwidencjiZrodlowej = true,
                                DokEwidencji = nowyDokZrodlowy.Keys.Where(static z => z.Platnosci.ToArray().All(p => !p.EwidencjaSP.Rachunek.Numer.IsEmpty)).ToArray(),
                                WgTerminowPlatnosci = true
                            };
                            npw.Pars = cnfgPrzelew;
                            var pw = npw.Nalicz();
                            // Nalicz may return the calculation object with its list or a single
                            // transfer; any other result leaves the list empty.
                            if (pw is NaliczaniePrzelewowCore pwc) {
                                przelewy.AddRange(pwc.PrzelewyAsList);
                            } else if (pw is PrzelewBase przelew) {
                                przelewy.Add(przelew);
                            }

                            // Approves the transfers in a separate transaction; each position's
                            // document is cast back to ZakupEwidencja to find its source document
                            // in the map.
                            using (ITransaction kt2 = dbic.Session.Logout(true)) {
                                foreach (var przelew in przelewy) {
                                    przelew.Zatwierdzony = true;
                                    foreach (var poz in przelew.Pozycje) {
                                        var dzrodlowy = nowyDokZrodlowy[(ZakupEwidencja)poz.DokPrzelew.Ewidencja];
                                        dzrodlowy.Note += " i wygenerowano przelew";
                                    }
                                }
                                kt2.Commit();
                            }
                        }

                        // Persists both client transactions before the timestamp is added to the
                        // source notes.
                        dbic.Session.Save();
                        foreach (var dZ in nowyDokZrodlowy.Values) {
                            dZ.Note += $", {DateTime.Now:g}";
                        }
                        // Chooses the Polish plural form: 0 and 5 or more use "dokumentów", 1 uses
                        // the singular, and 2–4 use "dokumenty"; for example, 3 gives "utworzono 3
                        // dokumenty". Placeholders are {0} client, {1} documents, {2} transfers.
                        string plform;
                        if (nowyDokZrodlowy.Count == 0) {
                            plform = "W bazie klienta {0} nie utworzono dokumentów";
                        } else if (nowyDokZrodlowy.Count == 1) {
                            plform = "W bazie klienta {0} utworzono 1 dokument";
                        } else if (nowyDokZrodlowy.Count < 5) {
                            plform = "W bazie klienta {0} utworzono {1} dokumenty";
                        } else {
                            plform = "W bazie klienta {0} utworzono {1} dokumentów";
                        }
                        // The transfer suffix follows the same plural rule and is added only when
                        // at least one transfer exists.
                        if (przelewy.Count > 0) {
                            if (przelewy.Count == 1) {
                                plform += " i 1 przelew";
                            } else if (przelewy.Count < 5) {
                                plform += " i {2} przelewy";
                            } else {
                                plform += " i {2} przelewów";
                            }
                        }
                        log.WriteLine(plform, dbic.DBItem.Client, nowyDokZrodlowy.Count, przelewy.Count);
                    }

                    kt.Commit();
                }
            }
            // Saves the notes added to the source documents.
            s1.Save();
            log.WriteLine("Koniec: {0:G}", DateTime.Now);
            return "Operacja zakończona, szczegóły w logu";
        }

        /// <summary>
        /// The action is shown only when this database is the master of a multi-database setup and
        /// the KBN licence is available.
        /// </summary>
        public static bool IsVisibleKopiuj(Context ctx)
        {
            bool isBRRV = ctx.Login.GetLicenceData().Available[Soneta.Business.Licence.LicencjaProgramu.KBN];
            return new MultiDatabasesHelper(ctx).IsMaster() && isBRRV;
        }
    }
}
