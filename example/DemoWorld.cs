/*
 * Creates three in-memory databases and makes the two client ones name the office as their master
 * database. Logs in as the office administrator, then sets the company stamp and adds two clients
 * and their three database entries. Each job's Add part then runs in a fixed order, and every
 * session that Add opened is saved. Add keeps one session per database. ContextFor builds a fresh
 * list context and lets the partial Select methods fill its selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.CRM;
using Soneta.Handel;

/// <summary>
/// The demo world: the office (master) database "Biuro" and two client databases, with the rows
/// each job needs. Each job's rows are added in its own part of this class.
/// </summary>
public partial class DemoWorld
{
    public Database Biuro, Klient1, Klient2;
    public Login Login;
    public Session Session;
    public DBItem DBItemBiuro, DBItem1, DBItem2;
    public Kontrahent Kontrahent1, Kontrahent2;

    public DemoWorld()
    {
        // Drops every database left from an earlier world before new ones with the same names
        // register themselves.
        Database.All.Clear();
        Biuro = new Database("Biuro");
        Klient1 = new Database("Klient1");
        Klient2 = new Database("Klient2");
        foreach (var klient in new[] { Klient1, Klient2 })
            klient.Config<BusinessModule.BusinessConfig>().DBItemsManager.MasterDatabaseName = Biuro.Name;

        Add(Biuro, new Operator { Name = "Administrator", FullName = "Administrator biura", Extension = { AllowOperatorsManagment = true } });
        Login = new Login(Biuro, "Administrator");
        Session = Login.CreateSession(false, false, "Demo");

        var pieczatka = Soneta.Core.CoreModuleExtensions.GetCore(Session).Config.Firma.Pieczątka;
        pieczatka.Nazwa = "Biuro Rachunkowe Sp. z o.o.";
        pieczatka.NIP = "5250001009";
        Kontrahent1 = Add(Biuro, new Kontrahent { Kod = "KLIENT1", Nazwa = "Piekarnia Kłos", NIP = "7740001454" });
        Kontrahent2 = Add(Biuro, new Kontrahent { Kod = "KLIENT2", Nazwa = "Warsztat Tryb", NIP = "1230000012" });
        DBItemBiuro = Add(Biuro, new DBItem { Name = "Biuro", FirmName = pieczatka.Nazwa, IsSelfDBItem = true });
        DBItem1 = Add(Biuro, new DBItem { Name = "Klient1", FirmName = Kontrahent1.Nazwa, Client = Kontrahent1 });
        DBItem2 = Add(Biuro, new DBItem { Name = "Klient2", FirmName = Kontrahent2.Nazwa, Client = Kontrahent2 });

        AddKonfiguracja();
        AddImport();
        AddHandel();
        AddRaporty();
        AddOperatorzy();
        AddWeb();
        // Only sessions opened by Add are saved here; the Session field is not in the dictionary.
        foreach (var s in sessions.Values)
            s.Save();
    }

    partial void AddKonfiguracja();
    partial void AddImport();
    partial void AddHandel();
    partial void AddRaporty();
    partial void AddOperatorzy();
    partial void AddWeb();

    /// <summary>
    /// One session per database, created on the first Add to it and reused afterwards.
    /// </summary>
    readonly Dictionary<Database, Session> sessions = new();

    /// <summary>Adds a row to a database through the world's session in it.</summary>
    public T Add<T>(Database db, T row) where T : Row
    {
        if (!sessions.TryGetValue(db, out var s))
            sessions[db] = s = new Login(db, "Administrator").CreateSession(false, false, "Demo");
        return s.AddRow(row);
    }

    /// <summary>The context of a list: the login's session, the focused row and the selection.</summary>
    public Context ContextFor(Type list)
    {
        // Each call clones an empty context onto a new session of the office login, so no two
        // contexts share a selection.
        var cx = Context.Empty.Clone(Login.CreateSession(false, false, "Lista"));
        // DBItems and Operators get the same context: the focused client entry, both client
        // entries, the folder location and the selected operators.
        if (list == typeof(DBItems) || list == typeof(Operators))
        {
            cx.Set(DBItem1);
            cx.Set(new[] { DBItem1, DBItem2 });
            cx.Set(new UILocation { FolderNormalizedPath = "Narzędzia/PracaNaWieluBazach/BazyDanych" });
            SelectOperators(cx);
        }
        else if (list == typeof(DokHandlowe))
            SelectDokumenty(cx);
        else if (list == typeof(KontaktyOsoby))
            SelectKontakty(cx);
        return cx;
    }

    partial void SelectOperators(Context cx);
    partial void SelectDokumenty(Context cx);
    partial void SelectKontakty(Context cx);
}
