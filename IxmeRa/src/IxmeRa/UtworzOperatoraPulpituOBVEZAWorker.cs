/*
 * Creates client-desktop web operator accounts in linked databases for the selected contact
 * persons. Utworz opens its own session, and for each contact uses KontaktWebUserInfoWorker to set
 * the account flags and operator, then KontaktWebUserDataWorker to add the linked web user.
 * Per-person errors are collected through Error, and PrepareMessage returns the summary.
 */
#pragma warning disable CS0618
using System;
using System.Linq;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.CRM;
using Soneta.Web.Business.Workers.CRM;

[assembly: Worker(typeof(IxmeRa.UtworzOperatoraPulpituOBVEZAWorker), typeof(KontaktyOsoby))]

namespace IxmeRa
{
    public class UtworzOperatoraPulpituOBVEZAWorker : BaseWorker
    {
        /// <summary>
        /// Checked only on the first selected contact, but then applied to every contact.
        /// </summary>
        private bool _pg_login;

        [Context]
        public KontaktOsoba[] KontaktOsoby { get; set; }


        [Action("Utwórz operatora Pulpitu klienta BR",
            Mode = ActionMode.ReadOnlySession | ActionMode.Progress)]
        public object Utworz()
        {
            Reset("Utwórz operatora w bazie powiązanej");

            _pg_login = KontaktOsoby.Length > 0 && KontaktOsoby[0].Features.Definitions.Contains("PG_Login");
            // A new writable session is needed because the action runs in ReadOnlySession mode;
            // contacts are re-fetched into it with s.Get.
            using (Session s = Context.Session.Login.CreateSession(false, false, "Utwórz operatora Pulpitu klienta BR")) {
                using (ITransaction t = s.Logout(true)) {
                    
                    foreach (var ko in KontaktOsoby.Select(ko => s.Get(ko))) {
#pragma warning disable CA1031
                        // A failure for one person is recorded and the loop goes on; every
                        // person's changes share one transaction committed at the end.
                        try {
                            var ct = new KontaktWebUserInfoWorker {
                                KontaktOsoba = ko
                            };
                            // Contacts whose account or desktop field cannot be edited are
                            // reported and skipped.
                            if (ct.IsReadOnlyAccountExists()) {
                                Error(ko.Nazwa, "Pole \"Konto założone\" nieedytowalne");
                                continue;
                            }
                            ct.AccountExists = true;
                            if (ct.IsReadOnlyLicencjaKBN()) {
                                Error(ko.Nazwa, "Pole \"Pulpit klienta BR\" nieedytowalne");
                                continue;
                            }
                            if (_pg_login) {
                                ct.AccountName = (string)ko.Features["PG_Login"];
                            }
                            ct.LicencjaKBN = true;

                            // The operator is read from the context session by name, not from the
                            // new session.
                            ct.OperatorEnova = Context.Session.GetBusiness().Operators.ByName["pulpitKlientaBR"];
                            var pd = new KontaktWebUserDataWorker {
                                KontaktOsoba = ko,
                                Session = s
                            };
                            pd.AddSlaveWebUser();

                        } catch (Exception ex) {
                            Error(ko.Nazwa, ex.Message);
                        }
                    }
                    t.Commit();
                }
                s.Save();
            }
            return PrepareMessage();
        }


        /// <summary>
        /// The action is visible only when working with multiple databases.
        /// </summary>
        public static bool IsVisibleUtworz()
        {
            return DBItems.IsPracaNaWieluBazach();
        }

    }
}
#pragma warning restore CS0618
