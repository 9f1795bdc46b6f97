/*
 * Imports configuration values into every selected database from features defined on the database
 * items: VAT status, tax form, tax office code, tax office account number and NIP. Importuj checks
 * once, on the first item, which of these feature definitions exist and keeps the results in the
 * _pg_* fields. The helper methods read those fields to skip any feature that is not defined. For
 * each item, up to three sessions run in order, depending on the switches in Prms: a config
 * session that sets the tax form, a config session that writes the tax configuration and fetches
 * GUS data, and a regular session that creates the owner. Problems are passed to Error and do not
 * stop the loop.
 */
using System;
using System.Linq;
using Soneta.Types;
using Soneta.Business;
using Soneta.Tools;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.CRM;
using Soneta.EI;
using Soneta.EwidencjaVat;
using Soneta.Handel;
using Soneta.Kadry;
using Soneta.Ksiega;
using Soneta.Kasa;
using Soneta.Business.Db;

[assembly: Worker(typeof(IxmeRa.ImportujZbiorczoParametryKonfiguracyjneWorker), typeof(DBItems))]

namespace IxmeRa
{
    public class ImportujZbiorczoParametryKonfiguracyjneWorker : BaseDBItemsWorker
    {
        [Context]
        public ImportujZbiorczoParametryKonfiguracyjneWorkerParams Prms { get; set; }

        /// <summary>
        /// These flags are set once per run from the first item's feature definitions and then
        /// apply to every database in the loop. A false flag makes the helpers skip that feature
        /// entirely.
        /// </summary>
        private Boolean _pg_vat;
        private Boolean _pg_formaopodatkowania;
        private Boolean _pg_us;
        private Boolean _pg_numerrachunkuus;
        private Boolean _pg_nip;


        [Action("Importuj zbiorczo/Parametry konfiguracyjne",
            Mode=ActionMode.SingleSession | ActionMode.ConfirmSave)]
        public object Importuj()
        {
            Reset("Importuj zbiorczo parametry konfiguracyjne");

            var items = GetDBItems();
            var dbi0 = items[0];
            // Only items[0] is inspected, so an empty selection throws here before any database is
            // touched.
            _pg_vat = dbi0.Features.Definitions.Contains("PG_VAT");
            _pg_formaopodatkowania = dbi0.Features.Definitions.Contains("PG_FormaOpodatkowania");
            _pg_us = dbi0.Features.Definitions.Contains("PG_US");
            _pg_numerrachunkuus = dbi0.Features.Definitions.Contains("PG_NumerRachunkuUS");
            _pg_nip = dbi0.Features.Definitions.Contains("PG_NIP");

            // A missing definition is only reported. The run continues with the flag false, and
            // the matching step is skipped for all items.
            if (!_pg_vat)
                Error(null, "Nie zdefiniowano cechy PG_VAT!");
            if (!_pg_formaopodatkowania)
                Error(null, "Nie zdefiniowano cechy PG_FormaOpodatkowania!");
            if (!_pg_us)
                Error(null, "Nie zdefiniowano cechy PG_US!");
            if (!_pg_numerrachunkuus)
                Error(null, "Nie zdefiniowano cechy PG_NumerRachunkuUS!");
            if (!_pg_nip)
                Error(null, "Nie zdefiniowano cechy PG_NIP!");

            Log progressLog = new Log("Progress");
            int i = 0;
            foreach (DBItem dbi in items)
            {
                progressLog.WriteLine($"Baza {dbi.Name}");
                // Progress is written before the item is processed, so with 3 items the log shows
                // 0, 1 and 2 of 3.
                progressLog.WriteLine(new Percent(i++, items.Length));
                using (DBItemWrapper dbWrapper = new DBItemWrapper(dbi))
                {
                    if (Prms.KonfiguracjaPodatkowa || Prms.PobierzDaneGUS)
                    {
                        // The tax form is set in its own config session and saved before the next
                        // session opens, which may add a new accounting period in
                        // ImportujKonfiguracjePodatkowa. It reads the feature from dbi0, the first
                        // item, not from the current one.
                        if (Prms.KonfiguracjaPodatkowa && _pg_formaopodatkowania)
                        {
                            using (var session = dbWrapper.CreateConfigSession())
                            {
                                using (var t = session.Logout(true))
                                {
                                    UstawFormaOpodatkowania(session, dbi0);

                                    // Commit applies the transaction's changes to the session, and
                                    // session.Save afterwards writes them. Leaving out either step
                                    // loses the changes.
                                    t.Commit();
                                }
                                session.Save();
                            }
                        }

                        using (var session = dbWrapper.CreateConfigSession())
                        {
                            if (Prms.KonfiguracjaPodatkowa)
                            {
                                using (var t = session.Logout(true))
                                {
                                    ImportujKonfiguracjePodatkowa(session, dbi);

                                    t.Commit();
                                }
                            }

                            if (Prms.PobierzDaneGUS)
                            {
                                using (var t = session.Logout(true))
                                {
                                    // The context is built on this database's config session, so
                                    // the GUS worker acts on this database's configuration.
                                    var context = dbWrapper.CreateContext(session);

                                    PobierzDaneGUS(context, dbi);

                                    t.Commit();
                                }
                            }
                            session.Save();
                        }
                    }

                    if(Prms.UtworzWlasciciela)
                    {
                        // The owner is created in a regular session, separate from the config
                        // sessions above, with its own transaction and save.
                        using (var session = dbWrapper.CreateSession())
                        {
                            using (var t = session.Logout(true))
                            {
                                UtworzWlasciciela(session, dbi);

                                t.Commit();
                            }
                            session.Save();
                        }
                    }
                }
            }

            return PrepareMessage();
        }

        /// <summary>
        /// Writes the current item's feature values into the VAT, CRM and core configuration of the
        /// open config session. Each block runs only when its definition exists. For NIP, when
        /// PG_NIP is not defined, the NIP of the client is used instead.
        /// </summary>
        private void ImportujKonfiguracjePodatkowa(Session session, DBItem dbi)
        {
            var ma_ewidencjaVAT = session.GetEwidencjaVat();
            var ma_CRM = session.GetCRM();
            var ma_core = session.GetCore();

            //VAT
            if(_pg_vat)
            {
                // One Boolean feature value sets both VAT switches through a chained assignment.
                // The cast throws if the stored value is not a Boolean.
                ma_ewidencjaVAT.Config.Ogólne.FirmaPodlegaVAT = ma_ewidencjaVAT.Config.Ogólne.DokumentyPodlegająVAT = 
                    (Boolean)dbi.Features["PG_VAT"];
            }

            //Forma opodatkowania
            //nie można przypisać za pomocą session.AddRow, trzeba jako paramert procedury przekazac dbi0
            //aby mieć dostęp do cech bazowych

            if(_pg_formaopodatkowania)
            {
                // A new accounting period is added whenever PG_FormaOpodatkowania is defined,
                // whatever its value.
                var okres = OkresObrachunkowy.Nowy(session);
                session.AddRow(okres);
            }

            //US
            if(_pg_us)
            {
                string kod_us = (string)dbi.Features["PG_US"];
                ma_CRM.Config.Urzędy.UrządSkarbowy = ma_CRM.UrzedySkarbowe.WgKodu[kod_us];
            }
            if(_pg_numerrachunkuus)
            {
                string nr_rachunku_us = (string)dbi.Features["PG_NumerRachunkuUS"];
                ma_CRM.Config.Urzędy.UrzadSkarbowyCentrala.KAS.Numer = nr_rachunku_us;
            }

            //NIP
            if(_pg_nip)
            {
                // When PG_NIP is defined its value is used as is, even if the client has its own
                // NIP. The client is consulted only when the definition is missing.
                ma_core.Config.Firma.Pieczątka.NIP = (string)dbi.Features["PG_NIP"];
            }
            else
            {
                Kontrahent kh = dbi.Client as Kontrahent;
                if (kh != null)
                    ma_core.Config.Firma.Pieczątka.NIP = kh.NIP;
                else
                    Error(dbi.Name, "W bazie brak określonego klienta lub cechy PG_NIP");
            }
        }

        /// <summary>
        /// Maps the tax form text onto the KPiR accounting period type: "Progresywny" or "Liniowy"
        /// gives KsiegowyRok, and "Ryczałt" gives KsiegowyKwartał. Any other text leaves the type
        /// unchanged. A RowException from reading or setting is reported under the item name
        /// instead of aborting the loop.
        /// </summary>
        private void UstawFormaOpodatkowania(Session session, DBItem dbi)
        {
            var ma_ksiega = session.GetKsiega();

            //forma opodatkowania
            try
            {
                string formaopodatkowania = (string)dbi.Features["PG_FormaOpodatkowania"];
                switch (formaopodatkowania)
                {
                    case "Progresywny":
                    case "Liniowy":
                        ma_ksiega.Config.KPiR.Typ = TypOkresuObrachunkowego.KsiegowyRok;
                        break;

                    case "Ryczałt":
                        ma_ksiega.Config.KPiR.Typ = TypOkresuObrachunkowego.KsiegowyKwartał;
                        break;
                }
            }
            catch(RowException e)
            {
                Error(dbi.Name, e.Message);
            }
        }

        /// <summary>
        /// Needs the database's client to be a Kontrahent that has at least one contact person. The
        /// first contact person supplies the first name and surname of a new Wlasciciel row.
        /// Without a client or contact person, it reports an error and adds nothing. The NIP, tax
        /// thresholds, tax office and account come from features when they are defined.
        /// </summary>
        private void UtworzWlasciciela(Session session, DBItem dbi)
        {
            Kontrahent kh = dbi.Client as Kontrahent;
            if (kh == null)
            {
                Error(dbi.Name, "W bazie brak określonego klienta");
                return;
            }

            var osoba = kh.OsobyKontaktowe.GetFirst()?.OsobaKontaktowa;
            if(osoba == null)
            {
                Error(dbi.Name, "W bazie brak określonej osoby kontaktowej");
                return;
            }
            var ma_CRM = session.GetCRM();

            var wlasciciel = new Wlasciciel();
            session.AddRow(wlasciciel);
            wlasciciel.Last.Imie = osoba.Imie;
            wlasciciel.Last.Nazwisko = osoba.Nazwisko;
            // Here the client is known to be non-null, so falling back to kh.NIP cannot fail.
            wlasciciel.Last.NIP = _pg_nip ? (string)dbi.Features["PG_NIP"] : kh.NIP;

            if(_pg_formaopodatkowania)
            {
                string formaopodatkowania = (string)dbi.Features["PG_FormaOpodatkowania"];
                // This mapping differs from UstawFormaOpodatkowania: "Ryczałt" is grouped with
                // "Progresywny" as Progresywne, "Liniowy" gives Liniowe, and other values leave
                // TypProgow unchanged.
                switch (formaopodatkowania)
                {
                    case "Progresywny":
                    case "Ryczałt":
                        wlasciciel.Last.Podatki.TypProgow = TypProgowPodatkowych.Progresywne;
                        break;

                    case "Liniowy":
                        wlasciciel.Last.Podatki.TypProgow = TypProgowPodatkowych.Liniowe;
                        break;
                }
            }
            if(_pg_us)
            {
                string kod_us = (string)dbi.Features["PG_US"];
                wlasciciel.Last.Podatki.UrzadSkarbowy = ma_CRM.UrzedySkarbowe.WgKodu[kod_us];
            }
            if(_pg_numerrachunkuus)
            {
                string nr_rachunku_us = (string)dbi.Features["PG_NumerRachunkuUS"];
                // The account number goes on the row itself, not on its Last record like the other
                // fields.
                wlasciciel.NumerRachunkuUS.Numer = nr_rachunku_us;
            }


        }

        /// <summary>
        /// Takes the NIP from PG_NIP or, without that definition, from the client, then runs the
        /// GUS worker for this context. Any exception, and any MessageBoxInformation the worker
        /// returns, is reported under the item name. Other results count as success.
        /// </summary>
        private void PobierzDaneGUS(Context context, DBItem dbi)
        {
            var prmsDaneGUS = new DaneZGusConfigSlaveDBWorker.Params(context);
            if(_pg_nip)
            {
                prmsDaneGUS.Nip = (string)dbi.Features["PG_NIP"];
            }
            else
            {
                Kontrahent kh = dbi.Client as Kontrahent;
                if (kh != null)
                    prmsDaneGUS.Nip = kh.NIP;
                else
                {
                    Error(dbi.Name, "W bazie brak określonego klienta lub cechy PG_NIP");
                    return;
                }
            }
            var worker = new DaneZGusConfigSlaveDBWorker(prmsDaneGUS);
            MessageBoxInformation msgbox = null;
            try
            {
                msgbox = worker.DaneZGus() as MessageBoxInformation;
            }
            catch(Exception e)
            {
                Error(dbi.Name, e.Message);
            }
            
            if (msgbox != null)
            {
                Error(dbi.Name, msgbox.Text);
            }
        }
    }

    /// <summary>
    /// The three switches default to true, so by default Importuj runs every step for each
    /// database.
    /// </summary>
    public class ImportujZbiorczoParametryKonfiguracyjneWorkerParams : ContextBase
    {
        [Caption("Konfiguracja podatkowa")]
        public Boolean KonfiguracjaPodatkowa { get; set; } = true;
        [Caption("Utwórz właściciela")]
        public Boolean UtworzWlasciciela { get; set; } = true;
        [Caption("Pobierz dane z GUS")]
        public Boolean PobierzDaneGUS { get; set; } = true;

        public ImportujZbiorczoParametryKonfiguracyjneWorkerParams(Context context) : base(context)
        { }
    }
}
