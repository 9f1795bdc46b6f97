// Stand-in for the host ERP's API: databases, holders, logins, operators and roles, in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soneta.Business.Db;
using Soneta.Business.Licence;

namespace Soneta.Business.App
{
    public class Database
    {
        /// <summary>The databases the host can open, by name.</summary>
        public static readonly ConcurrentDictionary<string, Database> All = new();

        public Database(string name)
        {
            Name = name;
            All[name] = this;
        }

        public string Name { get; }
        public bool IsSlave => Config<BusinessModule.BusinessConfig>().DBItemsManager.MasterDatabaseName.Length > 0;
        public List<Row> Rows { get; } = new();
        /// <summary>The transactions committed in the database.</summary>
        public int Commits { get; internal set; }
        readonly ConcurrentDictionary<Type, object> configs = new();
        readonly Dictionary<string, HashSet<string>> features = new();
        internal readonly RoleCollection roles = new();

        /// <summary>The database's configuration object of the given type.</summary>
        public T Config<T>() where T : new() => (T)configs.GetOrAdd(typeof(T), _ => new T());
        public IEnumerable<object> Configs => configs.Values;

        /// <summary>The feature definitions of a table (named after its row type).</summary>
        public HashSet<string> FeatureDefinitions(string table)
        {
            lock (features)
                return features.TryGetValue(table, out var d) ? d : features[table] = new HashSet<string>();
        }

        public RoleCollection GetRoles(Session session) => roles;

        public override string ToString() => Name;
    }

    public enum DatabaseState { Closed, Open }

    public class DatabaseHolder : IDisposable
    {
        readonly Database database;
        public DatabaseHolder(Database database) { this.database = database; }
        public DatabaseState State => database != null ? DatabaseState.Open : DatabaseState.Closed;
        public Database GetDatabase() => database;
        public LoginHolder Login(Login login) => new LoginHolder(new Login(database, login.Operator?.Name));
        public void Dispose() { }
    }

    public class LoginHolder : IDisposable
    {
        readonly Login login;
        public LoginHolder(Login login) { this.login = login; }
        public Login GetLogin() => login;
        public Session CreateSession(bool readOnly, bool config, string name) => login.CreateSession(readOnly, config, name);
        public void Dispose() { }
    }

    public class Login
    {
        public Login(Database database, string operatorName)
        {
            Database = database;
            OperatorName = operatorName;
        }

        public Database Database { get; }
        public string OperatorName { get; }
        public Operator Operator => Database.Rows.OfType<Operator>().FirstOrDefault(o => o.Name == OperatorName);

        public Session CreateSession(bool readOnly, bool config, string name) => new Session(this, readOnly, name);
        public Session CreateSession(bool readOnly, bool config) => CreateSession(readOnly, config, null);
        public Session CreateSession(string name) => CreateSession(false, false, name);

        /// <summary>The licence stand-in grants nothing.</summary>
        public LicenceData GetLicenceData() => new LicenceData();

        public IStorageProvider RepxStorageProvider => new RepxStorageProvider(this);
    }

    /// <summary>Copies an operator's CRM settings; the session serves it.</summary>
    public interface IOperatorCrmSettingsHelper
    {
        void Copy(Operator source, Operator target);
    }

    public interface IPracaNaWieluBazachService
    {
        bool CanService(Login login);
    }

    public class Operator : Row
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public bool Trusted { get; set; }
        public bool IsOperatorNet { get; set; }
        public bool IsStandard { get; set; }
        public bool Locked { get; set; }
        public string Password { get; private set; }
        public OperatorExtension Extension { get; private set; } = new();

        public Operator Clone()
        {
            var copy = (Operator)Detach();
            copy.ID = new Operator().ID;
            copy.Extension = Extension.Clone();
            return copy;
        }

        public void ResetPassword(string password) => Password = password;

        /// <summary>The operator's entitle in the database of its session.</summary>
        public Entitle GetDefaultEntitle() => Entitle.Of(Database, Name);

        public RowPack<Operator> Pack(int options) => new RowPack<Operator>(Clone());

        /// <summary>The right to objects' data written on the operator's entitle.</summary>
        public AccessRights ObjectsRight => GetDefaultEntitle().Right;

        public override string ToString() => Name;
    }

    public class Operators : Table<Operator>
    {
        public Operators(Session s) : base(s) { }
        public UniqueKey<Operator, string> ByName => new(Session, o => o.Name);
    }

    public class OperatorExtension
    {
        public bool AllowConversion { get; set; }
        public bool AllowDataObfuscation { get; set; }
        public bool AllowDevelopment { get; set; }
        public bool AllowEnova365 { get; set; }
        public bool AllowOperatorsManagment { get; set; }
        public bool ExcludeFromPassSecPolicy { get; set; }
        public string ClientLicenceNumber { get; set; }
        public bool IsReadOnlyClientLicenceNumber() => false;
        internal OperatorExtension Clone() => (OperatorExtension)MemberwiseClone();
    }

    /// <summary>An operator's CRM settings (mailbox, signature), kept as a row of its database.</summary>
    public class OperatorCrmSettings : Row
    {
        public Operator Operator { get; set; }
        public string Email { get; set; }
        public string Podpis { get; set; }
    }

    /// <summary>Copies the CRM settings row of the source operator to the target's database.</summary>
    class OperatorCrmSettingsHelper : IOperatorCrmSettingsHelper
    {
#pragma warning disable CA2255 // the stand-in registers the host's service when it loads
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register() => Session.Services[typeof(IOperatorCrmSettingsHelper)] = _ => new OperatorCrmSettingsHelper();

        static OperatorCrmSettings Of(Operator o) => o.Database.Rows.OfType<OperatorCrmSettings>().FirstOrDefault(c => c.Operator.Name == o.Name);

        public void Copy(Operator source, Operator target)
        {
            var src = Of(source);
            if (src == null) return;
            var dst = Of(target) ?? target.Session.AddRow(new OperatorCrmSettings { Operator = target });
            dst.Email = src.Email;
            dst.Podpis = src.Podpis;
        }
    }

    /// <summary>A row packed detached, to be unpacked into another session.</summary>
    public class RowPack<T> where T : Row
    {
        readonly T row;
        internal RowPack(T row) { this.row = row; }
        public T UnpackTo(Session session)
        {
            var copy = (T)row.Detach();
            copy.Session = session;
            return copy;
        }
    }

    public class Entitle
    {
        static readonly ConcurrentDictionary<(Database, string), Entitle> all = new();
        public static Entitle Of(Database database, string name) => all.GetOrAdd((database, name), _ => new Entitle { Name = name });
        public string Name { get; private set; }
        public AccessRights Right { get; set; } = AccessRights.ReadWrite;
        public override string ToString() => Name;
    }

    public class EntitleRightsManager
    {
        public EntitleRightsManager(Entitle entitle) { Root = new RightNode(entitle); }
        public RightNode Root { get; }
        public class RightNode
        {
            readonly Entitle entitle;
            internal RightNode(Entitle entitle) { this.entitle = entitle; }
            public AccessRights Right { get => entitle.Right; set => entitle.Right = value; }
        }
    }

    public class EntitleRole : Row
    {
        public EntitleRole() { }
        public EntitleRole(Entitle entitle, Guid roleGuid) { Entitle = entitle; RoleGuid = roleGuid; }
        public Entitle Entitle { get; set; }
        public Guid RoleGuid { get; set; }
        public Role Role => Database?.roles[RoleGuid];
        public override string ToString() => Entitle + " -> " + Role?.Name;
    }

    public class Role
    {
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public bool IsStandard { get; set; }
        public bool IsRoleNet { get; set; }

        public string ToXml() => new System.Xml.Linq.XElement("Role",
            new System.Xml.Linq.XAttribute("Name", Name ?? ""), new System.Xml.Linq.XAttribute("Guid", Guid),
            new System.Xml.Linq.XAttribute("IsRoleNet", IsRoleNet)).ToString();

        public static Role FromXml(string xml, bool standard)
        {
            var e = System.Xml.Linq.XElement.Parse(xml);
            return new Role
            {
                Name = (string)e.Attribute("Name"), Guid = (Guid)e.Attribute("Guid"),
                IsRoleNet = (bool)e.Attribute("IsRoleNet"), IsStandard = standard
            };
        }

        public override string ToString() => Name;
    }

    public class RoleCollection : IEnumerable<Role>
    {
        readonly ConcurrentDictionary<Guid, Role> roles = new();
        public Role this[Guid guid]
        {
            get => roles.TryGetValue(guid, out var r) ? r : null;
            set => roles[guid] = value;
        }
        public void Delete(Guid guid) => roles.TryRemove(guid, out _);
        public IEnumerator<Role> GetEnumerator() => roles.Values.OrderBy(r => r.Name).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Runs items one after another, or in parallel up to MaxSessions.</summary>
    public class Concurrent
    {
        public Concurrent(bool progress) { }
        public int MaxSessions { get; set; } = 1;
        public bool Multithreaded { get; set; }
        public void ForEach<T>(IEnumerable<T> items, Action<T> action)
        {
            if (!Multithreaded) { foreach (var i in items) action(i); return; }
            try
            {
                Parallel.ForEach(items, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, MaxSessions) }, action);
            }
            catch (AggregateException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw();
            }
        }
    }
}

namespace Soneta.Business.Licence
{
    public enum LicencjaProgramu { KBN }

    public class LicenceData
    {
        public LicenceAvailable Available { get; } = new();
    }

    /// <summary>The licence stand-in: every licence is unavailable.</summary>
    public class LicenceAvailable
    {
        /// <summary>
        /// In this stub every licence reads as unavailable, whereas the host's licence data reports
        /// the licences that are actually held.
        /// </summary>
        public bool this[LicencjaProgramu licence] => false;
    }
}
