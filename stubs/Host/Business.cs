// Stand-in for the host ERP's API: the business core (rows, tables, keys, sessions, contexts, log,
// attributes), kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business.App;
using Soneta.Business.Db;

namespace Soneta.Business
{
    public abstract class Row
    {
        static int lastId;
        public int ID { get; internal set; } = System.Threading.Interlocked.Increment(ref lastId);
        public Session Session { get; internal set; }
        public Database Database => Session?.Database;
        public bool IsAdded { get; internal set; }
        public bool IsDeleted { get; private set; }
        internal Dictionary<string, object> featureValues = new();
        public RowFeatures Features => new RowFeatures(this);

        /// <summary>Called once the row has been added to a session.</summary>
        protected internal virtual void OnAdded() { }

        public virtual void Delete()
        {
            IsDeleted = true;
            Database?.Rows.Remove(this);
        }

        internal Row Detach()
        {
            var copy = (Row)MemberwiseClone();
            copy.featureValues = new Dictionary<string, object>(featureValues);
            copy.IsAdded = false;
            return copy;
        }

        public override string ToString() => GetType().Name + " " + ID;
    }

    public class RowFeatures
    {
        readonly Row row;
        internal RowFeatures(Row row) { this.row = row; }
        public ICollection<string> Definitions => row.Database.FeatureDefinitions(row.GetType().Name);
        public object this[string name]
        {
            get
            {
                if (!Definitions.Contains(name)) throw new RowException(row, "Nie zdefiniowano cechy " + name);
                return row.featureValues.TryGetValue(name, out var v) ? v : null;
            }
            set => row.featureValues[name] = value;
        }
    }

    /// <summary>The rows of one type in the session's database.</summary>
    public class Table<T> : IEnumerable<T> where T : Row
    {
        protected internal Session Session { get; internal set; }
        public Table(Session session) { Session = session; }
        public IEnumerator<T> GetEnumerator()
        {
            foreach (var r in Session.Database.Rows.OfType<T>().ToList())
            {
                r.Session = Session;
                yield return r;
            }
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public T AddRow(T row) => Session.AddRow(row);
        public View CreateView() => new View(Session, typeof(T), this);
        public T GetFirst() => this.FirstOrDefault();
    }

    /// <summary>A key giving one row, or null.</summary>
    public class UniqueKey<T, TKey> : Table<T> where T : Row
    {
        readonly Func<T, TKey> key;
        public UniqueKey(Session session, Func<T, TKey> key) : base(session) { this.key = key; }
        public T this[TKey value] => this.FirstOrDefault(r => Equals(key(r), value));
    }

    /// <summary>A key giving the sub-table of matching rows.</summary>
    public class Key<T, TKey> : Table<T> where T : Row
    {
        readonly Func<T, TKey> key;
        public Key(Session session, Func<T, TKey> key) : base(session) { this.key = key; }
        public SubTable<T> this[TKey value] => new SubTable<T>(this.Where(r => Equals(key(r), value)));
    }

    public class SubTable<T> : IEnumerable<T>
    {
        readonly IEnumerable<T> items;
        public SubTable(IEnumerable<T> items) { this.items = items; }
        public T GetFirst() => items.FirstOrDefault();
        public IEnumerator<T> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConditionEventArgs : EventArgs
    {
        public object Row { get; set; }
        public bool Accepted { get; set; } = true;
    }

    public class View : IEnumerable
    {
        readonly IEnumerable rows;
        public View(Session session, Type rowType, IEnumerable rows) { Session = session; RowType = rowType; this.rows = rows; }
        public Session Session { get; }
        public Type RowType { get; }
        public Context Context { get; set; }
        public event EventHandler<ConditionEventArgs> FilterCondition;
        public IEnumerator GetEnumerator()
        {
            foreach (var r in rows)
            {
                var args = new ConditionEventArgs { Row = r };
                FilterCondition?.Invoke(this, args);
                if (args.Accepted) yield return r;
            }
        }
    }

    public interface ITransaction : IDisposable
    {
        void Commit();
    }

    public class Session : IDisposable, IServiceProvider
    {
        readonly Dictionary<Type, object> modules = new();
        internal List<Row> added = new();

        public Session(Login login, bool readOnly, string name)
        {
            Login = login;
            ReadOnly = readOnly;
            Name = name;
        }

        public Login Login { get; }
        public Database Database => Login.Database;
        public bool ReadOnly { get; }
        public string Name { get; }

        public ITransaction Logout(bool editMode) => new Transaction(Database);

        class Transaction : ITransaction
        {
            readonly Database db;
            public Transaction(Database db) { this.db = db; }
            /// <summary>
            /// In this stub, Commit only counts the call in Database.Commits and writes nothing,
            /// whereas the host's transaction commits the session's changes to the database.
            /// </summary>
            public void Commit() => db.Commits++;
            public void Dispose() { }
        }

        public T AddRow<T>(T row) where T : Row
        {
            row.Session = this;
            row.IsAdded = true;
            lock (Database.Rows) Database.Rows.Add(row);
            added.Add(row);
            row.OnAdded();
            return row;
        }

        /// <summary>The same row (by its id) in this session's database.</summary>
        public T Get<T>(T row) where T : Row
        {
            if (row == null) return null;
            var found = Database.Rows.FirstOrDefault(r => r.ID == row.ID) as T;
            if (found != null) found.Session = this;
            return found;
        }

        public TModule Get<TModule>() where TModule : class
        {
            lock (modules)
            {
                if (!modules.TryGetValue(typeof(TModule), out var m))
                    modules[typeof(TModule)] = m = Activator.CreateInstance(typeof(TModule), this);
                return (TModule)m;
            }
        }

        /// <summary>
        /// In this stub, Save only clears the added flags, because AddRow has already put the rows
        /// into Database.Rows; the host's Session.Save writes the session's changes to the
        /// database.
        /// </summary>
        public void Save()
        {
            foreach (var r in added) r.IsAdded = false;
            added.Clear();
        }

        public event EventHandler Changed;
        public void InvokeChanged() => Changed?.Invoke(this, EventArgs.Empty);

        /// <summary>The host's services.</summary>
        public static readonly Dictionary<Type, Func<Session, object>> Services = new();

        public object GetService(Type serviceType) =>
            Services.TryGetValue(serviceType, out var f) ? f(this) : null;

        public void Dispose() { }
    }

    public class Context
    {
        readonly Dictionary<Type, object> items = new();

        public static Context Empty => new Context();

        public Session Session { get; private set; }
        public Login Login => Session?.Login;

        public Context Clone(Session session)
        {
            var c = new Context { Session = session };
            foreach (var kv in items) c.items[kv.Key] = kv.Value;
            return c;
        }

        public object this[Type type] => this[type, true];

        public object this[Type type, bool required]
        {
            get
            {
                if (type == typeof(Session)) return Session;
                if (type == typeof(Login)) return Login;
                if (items.TryGetValue(type, out var v)) return v;
                v = items.Values.FirstOrDefault(type.IsInstanceOfType);
                if (v == null && required) throw new InvalidOperationException("Brak w kontekście obiektu " + type.Name);
                return v;
            }
        }

        public bool Contains(Type type) => this[type, false] != null;

        public bool Get<T>(out T value)
        {
            value = (T)this[typeof(T), false];
            return value != null;
        }

        public void Set(object value)
        {
            if (value is Session s) Session = s;
            else items[value.GetType()] = value;
        }
    }

    public class ContextBase
    {
        public ContextBase(Context context) { Context = context; }
        public Context Context { get; }
        public Session Session => Context.Session;
        public event EventHandler Changed;
        public void OnChanged() => OnChanged(EventArgs.Empty);
        public virtual void OnChanged(EventArgs args) => Changed?.Invoke(this, args);
    }

    public class Log
    {
        public Log(string name) : this(name, false) { }
        public Log(string name, bool open) { Name = name; }
        public string Name { get; }
        public void WriteLine(object value) => Console.WriteLine("[" + Name + "] " + value);
        public void WriteLine(string format, params object[] args) => WriteLine((object)string.Format(format, args));
        public void Warning(string text) => WriteLine((object)("Ostrzeżenie: " + text));
    }

    public class BusException : Exception
    {
        public BusException(string message) : base(message) { }
    }

    public class RowException : Exception
    {
        public RowException(Row row, string message) : base(message) { Row = row; }
        public Row Row { get; }
    }

    [Flags]
    public enum ActionMode
    {
        None = 0, SingleSession = 1, ConfirmSave = 2, ReadOnlySession = 4, Progress = 8, Session = 16,
        Shortcut = 32, Press = 64, OnlineDisabled = 128, ReadOnlyConfirmSession = 256, ProgressInfo = 512
    }

    [Flags]
    public enum ActionTarget { Menu = 1, BorderContextMenu = 2, Multiple = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : Attribute
    {
        public ActionAttribute(string caption) { Caption = caption; }
        public string Caption { get; }
        public int Priority { get; set; }
        public ActionTarget Target { get; set; }
        public ActionMode Mode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ContextAttribute : Attribute
    {
        public bool Required { get; set; } = true;
    }

    /// <summary>Registers a worker on a list (the type of the list's table).</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class WorkerAttribute : Attribute
    {
        public WorkerAttribute(Type workerType, Type dataType) { WorkerType = workerType; DataType = dataType; }
        public Type WorkerType { get; }
        public Type DataType { get; }
    }

    /// <summary>Registers the implementation of a host service.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ServiceAttribute : Attribute
    {
        public ServiceAttribute(Type serviceType, Type implementationType) { ServiceType = serviceType; ImplementationType = implementationType; }
        public Type ServiceType { get; }
        public Type ImplementationType { get; }
    }

    /// <summary>Where the user is in the host's interface.</summary>
    public class UILocation
    {
        public Type PageType { get; set; }
        public string PageXmlName { get; set; }
        public string FolderNormalizedPath { get; set; }
    }

    public class LookupInfo
    {
        public class Item { }
        public class ViewItem : Item
        {
            public ViewItem(View view, PathPropertyInfo[] columns) { View = view; Columns = columns; }
            public View View { get; }
            public PathPropertyInfo[] Columns { get; }
        }
    }

    public class PathPropertyInfo
    {
        public PathPropertyInfo(Type type, string path) { Type = type; Path = path; }
        public Type Type { get; }
        public string Path { get; }
    }

    public enum AccessRights { Forbidden, ReadOnly, ReadWrite }
}
