/*
 * Adds one or more operators to many other databases at once, and gives them database access
 * rights, object rights and roles. The operators are packed once and then unpacked for each target
 * database. Each database is handled on its own worker thread with its own session, and each
 * worker runs the same sequence: create the operator if missing, copy its properties, restrict
 * object rights, then assign roles. A static lock serialises the opening of sessions and the
 * operator status checks, while a second lock guards the shared error flag and the log file. The
 * Params context collects the user's choices and drives the role lookups and the role selection
 * list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Langs;
using Soneta.Tools;
using Soneta.Types;
using Db = Soneta.Business.Db;

[assembly: Worker(typeof(IxmeRa.DodajOperatoraTable), typeof(Operators))]
[assembly: Worker(typeof(IxmeRa.DodajOperatoraTable), typeof(Db.DBItems))]

namespace IxmeRa;

/// <summary>
/// Holds the whole flow. The action class derived from it only exposes the entry point.
/// </summary>
public class DodajOperatoraWorker
{

    /// <summary>
    /// Written once before the parallel loop and only read afterwards, so worker threads can share
    /// it.
    /// </summary>
    RowPack<Operator>[] operatorsPack;
    /// <summary>
    /// Shared by all worker threads. It is only set to true inside the logLock block, so a failure
    /// on any database marks the whole run.
    /// </summary>
    bool errors = default;

    [Context]
    public Params Param { get; set; }


    /// <summary>
    /// Returns null on success or when there is nothing to do. It returns a message string when at
    /// least one database failed and the failure was logged to a file rather than rethrown.
    /// </summary>
    protected object addOperatorToDB()
    {
        errors = false;

        // Both an operator list and a database list must be non-empty; otherwise nothing runs.
        if (Param?.Operators == null || Param.Operators.Length == 0 || Param.DBItems == null || Param.DBItems.Length == 0) return null;

        // Access rights are set on the database items in one pass before any per-database work
        // begins.
        SetRights();

        // Each operator is packed once so every thread can unpack its own copy into its own
        // session, instead of sharing row objects across threads.
        operatorsPack = (Param.Operators as IList<Operator>).ToArray(r => r.Pack(0));

        // With ThreadCount 1 the databases are processed one after another; with ThreadCount 4, up
        // to four sessions run at once.
        var concurrent = new Concurrent(true)
        {
            MaxSessions = Param.ThreadCount,
            Multithreaded = Param.ThreadCount > 1,
        };

        concurrent.ForEach(Param.DBItems, dbi =>
        {
            try
            {
                using (var args = new Args { DBItem = dbi })
                    ProcessDbItem(args);
            }
            catch (Exception ex)
            {
                // The lock stops parallel failures from interleaving log lines and guards the
                // shared errors flag.
                lock (logLock)
                {
                    errors = true;
                    new Log("Dodaj operatora").Warning(dbi.FirmName + " - " + ex.Message);

                    if (!Param.LogFilePath.IsNullOrWhiteSpace())
                        File.AppendAllText(Param.LogFilePath, dbi.FirmName + " - " + ex.Message + "\n");
                }

                // With no log file configured, the exception propagates and stops the action. With
                // a log file, the loop goes on to the remaining databases.
                if (Param.LogFilePath.IsNullOrWhiteSpace()) throw;
            }
        });

        return errors ? "Zalogowano błędy" : null;
    }

    /// <summary>
    /// Uses a dedicated session. For every database and operator pair it assigns the operator and
    /// the chosen right to the shared status worker inside one logged-out transaction, then commits
    /// and saves once.
    /// </summary>
    private void SetRights()
    {
        using (var s = Param.Session.Login.CreateSession("DBItem.SetRights"))
        {
            using (var t = s.Logout(true))
            {
                using (var args = new Args())
                {
                    foreach (DBItem dbItem in
                             Param.DBItems.Select(d => s.Get(d)))
                    {
                        args.DBItem = dbItem;

                        foreach (var op in Param.Operators.Select(o => s.Get(o)))
                        {
                            args.Operator = op;
                            args.AccessRight = Param.AccessRight;
                        }
                    }
                }

                t.Commit();
            }

            s.Save();
        }
    }

    /// <summary>
    /// Static, so it is shared by all instances and threads. It serialises session creation and the
    /// operator status checks.
    /// </summary>
    private static readonly object sessionLock = new object();
    private static readonly object logLock = new object();

    /// <summary>
    /// Databases that are not open are skipped silently; no error is recorded for them.
    /// </summary>
    protected void ProcessDbItem(Args args)
    {
        using (var dbh = args.GetDatabase())
        {
            if (dbh.State != DatabaseState.Open) return;

            // Opens one session per database. All operators for that database share it, and it is
            // saved once after the last operator is processed.
            using var s = args.GetSession(sessionLock, "DBItem.AddOperator");
            foreach (var opps in operatorsPack)
            {
                // The pack is unpacked into the session that owns the database item row, giving
                // this thread its own source operator object.
                args.Operator = opps.UnpackTo(args.DBItem.Session);
                ProcessOperator(args);
            }
            s.Save();
        }
    }

    /// <summary>
    /// The order matters. Later steps look the operator up by name in the target session, so it
    /// must exist first.
    /// </summary>
    private void ProcessOperator(Args args)
    {
        AddOperator(args);
        UpdateOperator(args);
        SetObjectsRights(args);

        AddRoles(args);
    }

    private void AddOperator(Args args)
    {
        // The status is computed for the current database item and operator pair. Only a Missing
        // state leads to creating the operator.
        lock (sessionLock)
            if (args.StatusWorker.OperatorInDBState != OperatorInDBState.Missing) return;

        var session = args.Session;

        using (var t = session.Logout(true))
        {
            // The source operator is cloned and its name copied explicitly, so the target row has
            // the same name and the later ByName lookups find it.
            var oper = args.Operator.Clone() as Operator;
            oper.Name = args.Operator.Name;
            session.AddRow(oper);

            // The new account gets a freshly generated random GUID string as its password instead
            // of anything from the source.
            oper.ResetPassword(Guid.NewGuid().ToString());

            t.Commit();
        }
    }

    private void UpdateOperator(Args args)
    {
        var session = args.Session;
        var oper = args.Operator;

        // The indexer lookup assumes the operator exists in the target, which AddOperator ensures
        // for missing ones.
        var accOper = session.Get<BusinessModule>().Operators.ByName[oper.Name];

        // Operators that already existed are updated only when UpdateOperator is chosen. Rows
        // added in this session are always filled in.
        if (!accOper.IsAdded && !Param.UpdateOperator) return;

        using (var t = session.Logout(true))
        {
            accOper.FullName = oper.FullName;

            accOper.Trusted = oper.Trusted;
            accOper.IsOperatorNet = oper.IsOperatorNet;

            accOper.Extension.AllowConversion = oper.Extension.AllowConversion;
            accOper.Extension.AllowDataObfuscation = oper.Extension.AllowDataObfuscation;
            accOper.Extension.AllowDevelopment = oper.Extension.AllowDevelopment;
            accOper.Extension.AllowEnova365 = oper.Extension.AllowEnova365;
            accOper.Extension.AllowOperatorsManagment = oper.Extension.AllowOperatorsManagment;
            accOper.Extension.ExcludeFromPassSecPolicy = oper.Extension.ExcludeFromPassSecPolicy;

            // Standard operators keep their own Locked state.
            if (!accOper.IsStandard)
                accOper.Locked = oper.Locked;

            // The licence number is copied only where the target allows it to be edited.
            if (!accOper.Extension.IsReadOnlyClientLicenceNumber())
                accOper.Extension.ClientLicenceNumber = oper.Extension.ClientLicenceNumber;

            if (Param.UpdateOperatorCrm)
            {
                // CRM settings come through a service resolved from the session and are copied
                // only when that option is on.
                var crm = session.GetRequiredService<IOperatorCrmSettingsHelper>();
                crm.Copy(oper, accOper);
            }

            t.Commit();
        }
    }

    private void SetObjectsRights(Args args)
    {
        var right = Param.ObjectsAccessRight;

        // ReadWrite is the default choice and leaves object rights untouched. The only other
        // option offered, Forbidden, is written to the root of the operator's default entitlement.
        if (right == AccessRights.ReadWrite) return;

        var entitle = args.Session.Get<BusinessModule>().Operators.ByName[args.Operator.Name].GetDefaultEntitle();

        using (var t = args.Session.Logout(true))
        {
            var man = new EntitleRightsManager(entitle);
            man.Root.Right = right;

            t.Commit();
        }
    }

    private void AddRoles(Args args)
    {
        var session = args.Session;
        var accBM = session.Get<BusinessModule>();

        // When RoleZOperatora is set, the roles come from the source operator's default
        // entitlement in the source session, and entries without a role are dropped. Otherwise the
        // roles selected in Params are used.
        var roleSource = Param.RoleZOperatora ?
            args.DBItem.Session.Get<BusinessModule>().EntitleRoles.WgEntitle[args.Operator.GetDefaultEntitle()]
                .Where(er => er.Role is not null).Select(er => er.Role).ToList() :
            new List<Role>(Param.Roles);

        if (roleSource.Count == 0) return;

        var oper = accBM.Operators.ByName[args.Operator.Name];

        var entitle = oper.GetDefaultEntitle();

        var entitleRoles = accBM.EntitleRoles;
        // Target database roles are looked up and imported by Guid.
        var roles = args.Database.GetDatabase().GetRoles(session);

        // In reset mode, every existing role link of the operator's entitlement is deleted in its
        // own transaction before any roles are added.
        if (Param.SetMode == RoleSetMode.ResetImportAndSet)
        {
            using (var t = session.Logout(true))
            {
                foreach (var er in entitleRoles.WgEntitle[entitle])
                    er.Delete();

                t.Commit();
            }
        }

        // Roles are committed in batches of RolesCount per transaction. With 2500 roles and
        // RolesCount 1000 there are three transactions: 1000, 1000 and 500. A RolesCount of zero
        // or less never brings count to zero, so everything goes into one transaction.
        for (int i = 0; i < roleSource.Count;)
        {
            int count = Param.RolesCount;

            using (var t = session.Logout(true))
            {
                foreach (var r in roleSource.Skip(i))
                {
                    var accessRole = roles[r.Guid];

                    // In force mode, a non-standard role already in the target is deleted. Because
                    // accessRole becomes null, it is then imported again fresh from the source.
                    if (Param.SetMode == RoleSetMode.ForceImportAndSet && accessRole is not null && !accessRole.IsStandard)
                    {
                        roles.Delete(accessRole.Guid);
                        accessRole = null;
                    }

                    // Every mode except SetIfInDatabase may import a missing role.
                    var f = Param.SetMode is RoleSetMode.ResetImportAndSet or RoleSetMode.ForceImportAndSet or RoleSetMode.ImportIfNotInDatabaseAndSet;

                    // A role is imported if it is missing and the mode allows import. In force
                    // mode a standard role already in the target is also imported again.
                    if (accessRole is null && f || accessRole is not null && accessRole.IsStandard && Param.SetMode == RoleSetMode.ForceImportAndSet)
                    {
                        accessRole = Role.FromXml(r.ToXml(), r.IsStandard);
                        roles[r.Guid] = accessRole;
                    }

                    // A link is added only when none exists yet, so repeated runs do not create
                    // duplicate entitlement roles.
                    if (accessRole is not null && entitleRoles.WgEntitle[entitle, accessRole.Guid] is null)
                    {
                        var er = new EntitleRole(entitle, accessRole.Guid);
                        entitleRoles.AddRow(er);
                    }

                    // The loop advances i only for processed roles, so the next batch resumes
                    // through Skip(i).
                    i++;
                    count--;

                    if (count == 0)
                        break;
                }

                t.Commit();
            }
        }
    }

    /// <summary>
    /// Per-database working arguments. The operator, database item and access right are stored in
    /// the embedded status worker, which also reports whether the operator already exists.
    /// </summary>
    protected class Args : DBWorkerArgs, IDisposable
    {
        internal Args()
        {
            StatusWorker = new OperatorInDBStatusWorker();
        }

        public override DBItem DBItem
        {
            get
            {
                return StatusWorker.DBItem;
            }

            set
            {
                StatusWorker.DBItem = value;
                // Changing the database item clears the cached database, so the next GetDatabase
                // call opens the new item.
                Database = null;
            }
        }

        public OperatorInDBStatusWorker StatusWorker { get; }
        public Operator Operator
        {
            get
            {
                return StatusWorker.Operator;
            }

            set
            {
                StatusWorker.Operator = value;
            }
        }

        public AccessRights AccessRight
        {
            set
            {
                StatusWorker.AccessRight = value;
            }
        }

        public DatabaseHolder GetDatabaseHolder(object locker)
        {
            lock (locker) return GetDatabase();
        }

        /// <summary>
        /// Wraps the base session creation in the given lock, so threads open sessions one at a
        /// time.
        /// </summary>
        public Session GetSession(object locker, string name)
        {
            lock (locker) return GetSession(name);
        }

        void IDisposable.Dispose()
        {
            base.Dispose();
        }
    }

    /// <summary>
    /// Presents one role as a checkbox row. Checking or unchecking it adds or removes the role in
    /// the owning Params selection.
    /// </summary>
    public class CheckableRole
    {
        private readonly Params _params;
        private readonly Role _role;

        internal CheckableRole(Params @params, Role role)
        {
            if (@params is null)
                throw new ArgumentNullException(nameof(@params));

            if (role is null)
                throw new ArgumentNullException(nameof(role));

            _params = @params;
            _role = role;
        }

        public string Name => _role.Name;

        public bool Checked
        {
            get => _params.Contains(_role);
            set
            {
                if (value)
                {
                    _params.Add(_role);
                    return;
                }

                _params.Remove(_role);
            }
        }
    }

    public enum RoleSetMode
    {
        [Caption("Ustaw jeżeli jest w bazie")] SetIfInDatabase = 0,
        [Caption("Imporuj jeżeli nie ma w bazie i ustaw")] ImportIfNotInDatabaseAndSet = 1,
        [Caption("Wymuś import i ustaw")] ForceImportAndSet = 2,
        [Caption("Wyzeruj, importuj i ustaw")] ResetImportAndSet = 3,
    }

    /// <summary>
    /// The action's context. It gathers the choices from the dialog and fills in the operators and
    /// databases from whatever is selected when the action starts.
    /// </summary>
    public sealed class Params : ContextBase
    {
        /// <summary>
        /// The lists offered in the dialog. Database access can be Forbidden, ReadOnly or
        /// ReadWrite, while object rights can only be Forbidden or ReadWrite.
        /// </summary>
        private static readonly AccessRights[] RightsForList =
        {
            AccessRights.Forbidden,
            AccessRights.ReadOnly,
            AccessRights.ReadWrite
        };

        private static readonly AccessRights[] ObjectRightsForList =
        {
         AccessRights.Forbidden,
         AccessRights.ReadWrite
        };

        private RoleScope _scope = RoleScope.Enova;
        private bool _roleZOperatora = false;

        private Db.DBItem _rolesSource;

        private List<Role> _roles = new List<Role>();
        /// <summary>
        /// Lazily built cache. It is set to null whenever the scope or the role source changes, so
        /// it is rebuilt.
        /// </summary>
        private CheckableRole[] _checkableRoles;

        [Caption("Ilość wątków")]
        [Priority(25)]
        public int ThreadCount { get; set; } = Environment.ProcessorCount;

        [Caption("Ilość ról per zapis")]
        public int RolesCount { get; set; } = 1000;

        public Params(Context cx)
            : base(cx)
        {
            SetMode = RoleSetMode.SetIfInDatabase;
            AccessRight = AccessRights.ReadOnly;
            ObjectsAccessRight = AccessRights.ReadWrite;
            DBItems = null;

            // A selected array takes precedence over a single selected row, for both operators and
            // databases.
            var singleOperators = cx[typeof(Operator[]), false] as Operator[];
            var singleOperator = cx[typeof(Operator), false] as Operator;
            var singleDBItems = cx[typeof(Db.DBItem[]), false] as Db.DBItem[];
            var singleDBItem = cx[typeof(Db.DBItem), false] as Db.DBItem;

            if (singleOperators is not null)
                Operators = singleOperators;
            else if (singleOperator is not null)
                Operators = new[] { singleOperator };

            if (singleDBItems is not null)
                DBItems = singleDBItems;
            else if (singleDBItem is not null)
                DBItems = new[] { singleDBItem };

            if (DBItems is null) return;

            // The database item that is marked as the current database is removed from the
            // targets.
            DBItems = DBItems.Where(FilterSelfDB).ToArray();
        }

        [Context(Required = false)]
        public Operator CurrentOperator { get; set; }

        [Context(Required = false)]
        public Db.DBItem CurrentDBItem { get; set; }

        [Caption("Operatorzy")]
        [Priority(10)]
        public Operator[] Operators { get; set; }

        public bool IsReadOnlyOperators() => CurrentOperator is not null;

        [Caption("Aktualizuj operatora")]
        [Priority(15)]
        public bool UpdateOperator { get; set; }

        [Caption("Kopiuj ustawienia CRM")]
        [Priority(17)]
        public bool UpdateOperatorCrm { get; set; }

        [Caption("Bazy danych")]
        [Priority(20)]
        public Db.DBItem[] DBItems { get; set; }

        public bool IsReadOnlyDBItems() => CurrentDBItem is not null;

        public LookupInfo.Item GetListDBItems() => new LookupInfo.ViewItem(GetDBItemsView(), GetPathPropInfos());

        [Caption("Plik log")]
        public string LogFilePath { get; set; }

        [Caption("Prawo do bazy danych")]
        [Priority(30)]
        public AccessRights AccessRight { get; set; }

        public AccessRights[] GetListAccessRight() => RightsForList;

        [Caption("Prawa danych obiektowych")]
        [Priority(30)]
        public AccessRights ObjectsAccessRight { get; set; }

        public AccessRights[] GetListObjectsAccessRight() => ObjectRightsForList;

        [Caption("Operator zrodlem ról")]
        public bool RoleZOperatora
        {
            get
            {
                return _roleZOperatora;
            }

            // Taking roles from the operator clears any manual selection and switches to force
            // import mode.
            set
            {
                _roleZOperatora = value;

                if (_roleZOperatora)
                    _roles = new List<Role>();

                if (_roleZOperatora && SetMode != RoleSetMode.ForceImportAndSet)
                    SetMode = RoleSetMode.ForceImportAndSet;

                OnChanged(EventArgs.Empty);
            }
        }

        [Caption("Źródło ról")]
        [Priority(40)]
        public Db.DBItem RolesSource
        {
            get
            {
                return _rolesSource;
            }

            // A new source database makes the selected roles and the cached checkbox list invalid,
            // so both are reset.
            set
            {
                _rolesSource = value;
                _roles = new List<Role>();
                _checkableRoles = null;

                OnChanged(EventArgs.Empty);
            }
        }

        public LookupInfo.Item GetListRolesSource() => GetListDBItems();

        public bool IsReadOnlyRolesSource() => _roleZOperatora;

        [Caption("Tryb ustawiania ról")]
        public RoleSetMode SetMode { get; set; }

        [Caption("Przeznaczenie roli")]
        public RoleScope Scope
        {
            get
            {
                return _scope;
            }

            set
            {
                _scope = value;
                _checkableRoles = null;
                OnChanged();
            }
        }

        [Caption("Role")]
        [Priority(50)]
        public IEnumerable<Role> Roles
        {
            get
            {
                return _roles;
            }

            set
            {
                _roles = new List<Role>(value);
            }
        }

        public bool IsReadOnlyRoles() => _roleZOperatora;

        public CheckableRole[] CheckableRoles => _checkableRoles ?? (_checkableRoles = CreateCheckableRoles().ToArray());

        /// <summary>
        /// Without a source database it lists the roles of the current login's database. With one,
        /// it opens a database holder, a login and a session that stay open while the caller
        /// enumerates and are disposed when enumeration ends.
        /// </summary>
        public IEnumerable<Role> GetListRoles()
        {
            if (RolesSource is null)
            {
                foreach (var item in Context.Session.Login.Database.GetRoles(Context.Session))
                    if (CheckRole(item))
                        yield return item;
            }
            else
            {
                using var dbh = RolesSource.CreateDatabaseHolder();
                using var lh = dbh.Login(Session.Login);
                using var session = lh.CreateSession(true, true, null);
                foreach (var item in dbh.GetDatabase().GetRoles(session))
                    if (CheckRole(item))
                        yield return item;
            }
        }

        /// <summary>
        /// Enova keeps roles that are not net roles, EnovaNet keeps only net roles, All keeps every
        /// role, and any other value keeps none.
        /// </summary>
        private bool CheckRole(Role r) => _scope switch
        {
            RoleScope.All => true,
            RoleScope.Enova => !r.IsRoleNet,
            RoleScope.EnovaNet => r.IsRoleNet,
            _ => false,
        };

        public bool IsReadOnlyCheckableRoles() => _roleZOperatora;

        /// <summary>
        /// A duplicate add does nothing and raises no change notification. OnChanged fires only
        /// when the list actually changes, and Remove works the same way.
        /// </summary>
        public void Add(Role role)
        {
            if (role is null)
                throw new ArgumentNullException(nameof(role));

            if (_roles.Contains(role)) return;

            _roles.Add(role);
            OnChanged();
        }

        public void Remove(Role role)
        {
            if (role is null)
                throw new ArgumentNullException(nameof(role));

            if (!_roles.Contains(role)) return;

            _roles.Remove(role);
            OnChanged();
        }

        public bool Contains(Role role)
        {
            if (role is null)
                throw new ArgumentNullException(nameof(role));

            return _roles.Contains(role);
        }

        [SuppressMessage("ReSharper", "LocalizableElement")]
        private IEnumerable<CheckableRole> CreateCheckableRoles()
        {
            return GetListRoles().Select(role => new CheckableRole(this, role));
        }

        private static bool FilterSelfDB(Db.DBItem dbItem) => !dbItem.IsSelfDBItem;

        /// <summary>
        /// The lookup view uses the same filter as the constructor, so the current database cannot
        /// be picked as a target.
        /// </summary>
        private View GetDBItemsView()
        {
            var view = new Db.DBItems.Params(Context).CreateView();
            view.FilterCondition += (object sender, ConditionEventArgs args) =>
            {
                args.Accepted = FilterSelfDB((Db.DBItem)args.Row);
            };

            return view;
        }

        [TranslateIgnore]
        private static PathPropertyInfo[] GetPathPropInfos()
        {
            var t = typeof(Db.DBItem);
            return new[]
            {
                new PathPropertyInfo(t, nameof(Db.DBItem.FirmName)),
                new PathPropertyInfo(t, nameof(Db.DBItem.Name))
            };
        }

        public enum RoleScope
        {
            [Caption("Wszyscy operatorzy")] All = 0,
            [Caption("Operatorzy enova365")] Enova = 1,
            [Caption("Operatorzy enovaNet")] EnovaNet = 2,
        }
    }
}

/// <summary>
/// Registered as a worker on operators and on database items. It shows the action in the context
/// menu of both lists.
/// </summary>
public class DodajOperatoraTable : DodajOperatoraWorker
{
    [Action("Wiele baz danych/Dodaj operatora...", Priority = 9999, Target = ActionTarget.BorderContextMenu | ActionTarget.Multiple, Mode = ActionMode.ReadOnlyConfirmSession | ActionMode.ProgressInfo)]
    public object AddOperatorToDB()
    {
        return addOperatorToDB();
    }

    /// <summary>
    /// The action shows only to operators allowed to manage operators, when no master database name
    /// is configured, and when DBItems.IsPracaNaWieluBazach returns true.
    /// </summary>
    [TranslateIgnore]
    public static bool IsVisibleAddOperatorToDB(Context cx)
    {
        if (cx is null) throw new ArgumentNullException(nameof(cx));

        var s = cx.Session;

        var f = s.Login.Operator.Extension.AllowOperatorsManagment;
        f = f && s.Get<BusinessModule>().Config.DBItemsManager.MasterDatabaseName.Length == 0;
        f = f && DBItems.IsPracaNaWieluBazach();

        return f;
    }
}
