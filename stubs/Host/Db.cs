// Stand-in for the host ERP's API: the business module and the multi-database rows (DBItems).
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business.App;
using Soneta.Business.Db;

namespace Soneta.Business
{
    public class BusinessModule
    {
        public static readonly Guid ConfigStorageGuid = new("00000000-9015-0000-0000-000000000000");

        public BusinessModule(Session session) { Session = session; }
        public Session Session { get; }
        public BusinessConfig Config => Session.Database.Config<BusinessConfig>();
        public Operators Operators => new(Session);
        public EntitleRolesTable EntitleRoles => new(Session);
        public DBItems DBItems => new(Session);
        public SystemFilesTable SystemFiles => new(Session);
        public CfgNodesTable CfgNodes => new(Session);

        public class BusinessConfig
        {
            public DBItemsManagerConfig DBItemsManager { get; } = new();
            public MailConfig Mail { get; } = new();
        }
        public class DBItemsManagerConfig { public string MasterDatabaseName { get; set; } = ""; }
        public class MailConfig { public string SMTPServer { get; set; } = ""; }

        public class EntitleRolesTable : Table<EntitleRole>
        {
            public EntitleRolesTable(Session s) : base(s) { }
            public ByEntitleKey WgEntitle => new(Session);
            public class ByEntitleKey : Key<EntitleRole, Entitle>
            {
                public ByEntitleKey(Session s) : base(s, er => er.Entitle) { }
                public EntitleRole this[Entitle entitle, Guid role] => this[entitle].FirstOrDefault(er => er.RoleGuid == role);
            }
        }
    }

    public static class StaticsBusinessModule
    {
        public static BusinessModule GetBusiness(Session session) => session.Get<BusinessModule>();
    }

    public static class BusinessModuleExtensions
    {
        public static BusinessModule GetBusiness(this Session session) => session.Get<BusinessModule>();
    }
}

namespace Soneta.Business.Db
{
    public class DBItem : Row
    {
        public string Name { get; set; }
        public string FirmName { get; set; }
        public Row Client { get; set; }
        public bool IsSelfDBItem { get; set; }

        /// <summary>Opens the database that the row names.</summary>
        public DatabaseHolder CreateDatabaseHolder() =>
            new DatabaseHolder(Database.All.TryGetValue(Name, out var db) ? db : null);

        /// <summary>The rights of operators to this database, by operator name.</summary>
        public Dictionary<string, AccessRights> OperatorRights { get; } = new();
        public string Rights => string.Join("; ", OperatorRights.Select(r => r.Key + ":" + r.Value));

        public override string ToString() => Name;
    }

    public class DBItems : Table<DBItem>
    {
        public DBItems(Session s) : base(s) { }
        public UniqueKey<DBItem, string> ByName => new(Session, d => d.Name);
        public Key<DBItem, Row> WgClient => new(Session, d => d.Client);

        /// <summary>The service registered by an add-on, if any.</summary>
        public static IPracaNaWieluBazachService Service { get; set; }

        /// <summary>The login the host is working in.</summary>
        public static Login CurrentLogin { get; set; }

        public static bool IsPracaNaWieluBazach() => Service != null && Service.CanService(CurrentLogin);

        public class Params : ContextBase
        {
            public Params(Context context) : base(context) { }
            public View CreateView() => Session.GetBusiness().DBItems.CreateView();
        }
    }

    public class MultiDatabasesHelper
    {
        readonly Context context;
        public MultiDatabasesHelper(Context context) { this.context = context; }
        public bool IsMaster() => !context.Session.Database.IsSlave;
    }

    /// <summary>Opens the database of a DBItem under the same operator, with a session and a context.</summary>
    public class DBItemContext : IDisposable
    {
        readonly LoginHolder loginHolder;
        public DBItemContext(DBItem dbItem)
        {
            DBItem = dbItem;
            loginHolder = dbItem.CreateDatabaseHolder().Login(dbItem.Session.Login);
        }
        public DBItem DBItem { get; }
        public Session Session { get; private set; }
        public Context Context { get; private set; }
        public void Init(object parameters)
        {
            Session = loginHolder.CreateSession(false, false, "DBItemContext");
            Context = Context.Empty.Clone(Session);
        }
        public void Dispose() => Session?.Dispose();
    }

    public enum OperatorInDBState { Missing, Exists }

    public class OperatorInDBStatusWorker
    {
        public DBItem DBItem { get; set; }
        public Operator Operator { get; set; }

        public OperatorInDBState OperatorInDBState
        {
            get
            {
                using var h = DBItem.CreateDatabaseHolder();
                return h.GetDatabase().Rows.OfType<Operator>().Any(o => o.Name == Operator.Name)
                    ? OperatorInDBState.Exists : OperatorInDBState.Missing;
            }
        }

        /// <summary>Records the operator's right on the DBItem.</summary>
        public AccessRights AccessRight
        {
            get => DBItem.OperatorRights.TryGetValue(Operator.Name, out var r) ? r : AccessRights.Forbidden;
            set => DBItem.OperatorRights[Operator.Name] = value;
        }
    }

    /// <summary>Opens and caches the DBItem's database and a session in it.</summary>
    public class DBWorkerArgs : IDisposable
    {
        public virtual DBItem DBItem { get; set; }
        public DatabaseHolder Database { get; set; }
        public Session Session { get; private set; }

        public DatabaseHolder GetDatabase() => Database ??= DBItem.CreateDatabaseHolder();

        public Session GetSession(string name)
        {
            if (Session == null || Session.Database != GetDatabase().GetDatabase())
                Session = GetDatabase().Login(DBItem.Session.Login).CreateSession(false, false, name);
            return Session;
        }

        public void Dispose() => Session?.Dispose();
    }
}
