/*
 * Tests the action that copies office operators with their rights, role links and CRM settings
 * into the client databases behind the DBItem entries. Run casts the params to P before the test
 * edits them; Put saves rows beforehand so they count as existing data; Op finds an operator by
 * name. Links renders each role link as operator:role, sorted and joined with "|", so a whole
 * database's links compare as one string.
 */
using System;
using System.IO;
using System.Linq;
using Soneta.Business;
using Soneta.Business.App;
using Xunit;
using Mode = IxmeRa.DodajOperatoraWorker.RoleSetMode;
using P = IxmeRa.DodajOperatoraWorker.Params;

public class OperatorzyTests
{
    static object Run(DemoWorld w, Action<P> set) => Host.Run(w, "Wiele baz danych/Dodaj operatora...", p => set((P)p));

    /// <summary>Adds a saved row, as if it had been in the database before the run.</summary>
    static T Put<T>(Database db, T row) where T : Row
    {
        // Saving the session commits the row, so the action sees it as already in the database.
        var s = new Login(db, "Administrator").CreateSession("Test");
        s.AddRow(row);
        s.Save();
        return row;
    }

    static Operator Op(Database db, string name) => db.Rows.OfType<Operator>().Single(o => o.Name == name);

    static string Links(Database db) =>
        string.Join("|", db.Rows.OfType<EntitleRole>().Select(er => er.Entitle.Name + ":" + er.Role?.Name).Order());

    [Fact]
    public void CopiesOperatorsRightsAndRolesToBothClients_NothingWithoutOperators()
    {
        var w = Host.Start();
        // With no operators chosen the action returns null and changes nothing, including
        // DBItem1's rights.
        Assert.Null(Run(w, p => p.Operators = null));
        Assert.Empty(w.Klient1.Rows.OfType<Operator>());
        Assert.Equal("", w.DBItem1.Rights);

        // The default selection copies Anna and Piotr; RoleZOperatora takes the roles from the
        // operators' own links.
        Assert.Null(Run(w, p => { p.RoleZOperatora = true; p.UpdateOperatorCrm = true; }));
        foreach (var (db, item) in new[] { (w.Klient1, w.DBItem1), (w.Klient2, w.DBItem2) })
        {
            Operator anna = Op(db, "Anna"), piotr = Op(db, "Piotr");
            Assert.True(anna.Trusted && anna.Extension.AllowDevelopment && !anna.Locked);
            Assert.True(piotr.IsOperatorNet && piotr.Locked && piotr.Extension.AllowConversion);
            Assert.Equal("L-17", anna.Extension.ClientLicenceNumber);
            // The password is a fresh 36-character hexadecimal and dash string rather than a
            // copied value.
            Assert.Matches("^[0-9a-f-]{36}$", anna.Password);
            Assert.Equal("Anna:Kadry|Anna:Księgowa", Links(db));
            Assert.Equal("anna@biuro.pl", db.Rows.OfType<OperatorCrmSettings>().Single(c => c.Operator == anna).Email);
            // Rights on each database entry are written as name:right pairs joined by "; ".
            Assert.Equal("Anna:ReadOnly; Piotr:ReadOnly", item.Rights);
        }
    }

    /// <summary>
    /// Klient1 starts with Stara under Księgowa's guid and Anna linked to Inna: SetIfInDatabase
    /// links only roles already there, so Księgowa resolves to Stara; the import mode adds the
    /// missing Kadry; Force replaces Stara with Księgowa; Reset drops Anna's old Inna link.
    /// </summary>
    [Theory]
    [InlineData(Mode.SetIfInDatabase, "Anna:Inna|Anna:Stara")]
    [InlineData(Mode.ImportIfNotInDatabaseAndSet, "Anna:Inna|Anna:Kadry|Anna:Stara")]
    [InlineData(Mode.ForceImportAndSet, "Anna:Inna|Anna:Kadry|Anna:Księgowa")]
    [InlineData(Mode.ResetImportAndSet, "Anna:Kadry|Anna:Stara")]
    public void RoleSetModes_ImportResetOrLeaveRoles(Mode mode, string links)
    {
        var w = Host.Start();
        var roles = w.Klient1.GetRoles(null);
        roles[w.Ksiegowa.Guid] = new Role { Name = "Stara", Guid = w.Ksiegowa.Guid };
        var inna = new Role { Name = "Inna", Guid = Guid.NewGuid() };
        roles[inna.Guid] = inna;
        var anna = Put(w.Klient1, new Operator { Name = "Anna" });
        Put(w.Klient1, new EntitleRole(anna.GetDefaultEntitle(), inna.Guid));

        Run(w, p =>
        {
            p.Operators = new[] { w.Operator1 };
            p.SetMode = mode;
            foreach (var c in p.CheckableRoles) c.Checked = true; // the office's roles outside the web scope: Kadry, Księgowa
        });
        Assert.Equal(links, Links(w.Klient1));
    }

    [Theory]
    [InlineData(2, 4)]
    [InlineData(0, 3)]
    public void RolesAreWrittenInBatchesOfRolesCount(int rolesCount, int commits)
    {
        var w = Host.Start();
        // With three roles chosen, batches of 2 give two role commits, 2 + 2 = 4; a count of 0
        // writes all roles in one batch, 2 + 1 = 3.
        var before = w.Klient1.Commits;
        Run(w, p =>
        {
            p.Operators = new[] { w.Operator1 };
            // Taking roles from the office entry with Scope All adds Pulpit klienta to the two
            // usual roles.
            p.RolesSource = w.DBItemBiuro;
            p.Scope = P.RoleScope.All;
            foreach (var c in p.CheckableRoles) c.Checked = true;
            p.SetMode = Mode.ImportIfNotInDatabaseAndSet;
            p.RolesCount = rolesCount;
        });
        // Adding and filling in the account commit once each, then one commit a batch of roles.
        Assert.Equal(commits, w.Klient1.Commits - before);
        Assert.Equal("Anna:Kadry|Anna:Księgowa|Anna:Pulpit klienta", Links(w.Klient1));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ExistingAccount_UpdatedOnlyWhenAsked_ObjectRightsNarrowedEither(bool update)
    {
        var w = Host.Start();
        var anna = Put(w.Klient1, new Operator { Name = "Anna", FullName = "Stara" });
        // The existing password must survive whether or not the account is updated.
        anna.ResetPassword("stare");
        // ObjectsAccessRight is applied to existing and new accounts even when update is false.
        Run(w, p => { p.UpdateOperator = update; p.ObjectsAccessRight = AccessRights.Forbidden; });
        Assert.Equal(update ? "Anna Nowak" : "Stara", anna.FullName);
        Assert.Equal(update, anna.Trusted && anna.Extension.AllowDevelopment);
        Assert.Equal("stare", anna.Password);
        Assert.Equal(AccessRights.Forbidden, anna.ObjectsRight);
        Assert.Equal(AccessRights.Forbidden, Op(w.Klient2, "Piotr").ObjectsRight);
    }

    [Fact]
    public void FailingDatabase_LoggedToFile_OtherDone_WithoutFileThrown()
    {
        var w = Host.Start();
        var log = Path.GetTempFileName();
        // Session.Services is static, so the CRM helper swapped to fail for Klient2 must be
        // restored in finally or later tests would inherit it.
        var crm = Session.Services[typeof(IOperatorCrmSettingsHelper)];
        Session.Services[typeof(IOperatorCrmSettingsHelper)] = s => s.Database == w.Klient2 ? throw new BusException("Brak modułu CRM") : crm(s);
        try
        {
            // With a log file the failure becomes one line ending in the exception message,
            // Klient1 is still completed and the result is "Zalogowano błędy".
            Assert.Equal("Zalogowano błędy", Run(w, p => { p.UpdateOperatorCrm = true; p.LogFilePath = log; }));
            Assert.Equal("Warsztat Tryb - Brak modułu CRM\n", File.ReadAllText(log));
            Assert.Equal(2, w.Klient1.Rows.OfType<Operator>().Count());
            Assert.Single(w.Klient1.Rows.OfType<OperatorCrmSettings>());
            // Without LogFilePath the same failure propagates as the exception.
            Assert.Equal("Brak modułu CRM", Assert.Throws<BusException>(() => Run(w, p => p.UpdateOperatorCrm = true)).Message);
        }
        finally
        {
            Session.Services[typeof(IOperatorCrmSettingsHelper)] = crm;
            File.Delete(log);
        }
    }

    [Fact]
    public void SecondRun_AddsNoSecondRoleLink()
    {
        var w = Host.Start();
        // Running twice must reuse the existing links rather than add a second one for the same
        // role.
        Run(w, p => p.RoleZOperatora = true);
        Run(w, p => p.RoleZOperatora = true);
        Assert.Equal("Anna:Kadry|Anna:Księgowa", Links(w.Klient2));
        Assert.Equal(2, w.Klient2.Rows.OfType<Operator>().Count());
    }
}
