// Stand-in for the host ERP's API: report storage (the CfgNode tree), system files and snippets,
// and the report library's helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Config;

namespace Soneta.Config
{
    public enum CfgNodeType { Node, Leaf }
    public enum AttributeType { Embedded, Text }
}

namespace Soneta.Business.Db
{
    public enum SystemFileTypes { DxSnippetFile, Other }

    public class SystemFile : Row
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public virtual SystemFileTypes Type => SystemFileTypes.Other;
        public RuntimeInfoData RuntimeInfo { get; } = new();
        public class RuntimeInfoData { public string Identifier { get; set; } = ""; }

        /// <summary>The identifier from the code: the namespace's parts and the class, joined by "/".</summary>
        protected void UpdateIdentifier(string code)
        {
            var ns = Regex.Match(code ?? "", @"namespace\s+([\w.]+)").Groups[1].Value;
            var cls = Regex.Match(code ?? "", @"class\s+(\w+)").Groups[1].Value;
            RuntimeInfo.Identifier = (ns.Length > 0 ? ns.Replace('.', '/') + "/" : "") + cls;
        }

        protected internal override void OnAdded() => UpdateIdentifier(Code);
        public override string ToString() => Name;
    }

    public class DxSnippetFile : SystemFile
    {
        public override SystemFileTypes Type => SystemFileTypes.DxSnippetFile;
    }

    public class SystemFilesTable : Table<SystemFile>
    {
        public SystemFilesTable(Session s) : base(s) { }
        public Key<SystemFile, SystemFileTypes> ByType => new(Session, f => f.Type);
        public UniqueKey<SystemFile, string> ByName => new(Session, f => f.Name);
    }

    public class CfgNode : Row
    {
        public CfgNodeType Type { get; set; }
        public string Name { get; set; }
        public CfgNode Parent { get; set; }
        public Guid Guid { get; set; }
        public SubTable<CfgAttribute> Attributes => new(Session.Database.Rows.OfType<CfgAttribute>().Where(a => a.Node == this));
        public override string ToString() => Name;
    }

    public class CfgAttribute : Row
    {
        public CfgNode Node { get; set; }
        public AttributeType Type { get; set; }
        public string Value { get; set; }
    }

    public class CfgNodesTable : Table<CfgNode>
    {
        public CfgNodesTable(Session s) : base(s) { }
        public bool Contains(Guid guid) => this[guid] != null;
        public CfgNode this[Guid guid] => this.FirstOrDefault(n => n.Guid == guid);
    }
}

namespace Soneta.Business.App
{
    public interface IStorageContext
    {
        bool AllowWrite { get; }
    }

    public interface IStorageProvider
    {
        IEnumerable<string> GetNames(string path, bool recursive);
        string[] GetFolders(string path);
        IEnumerable<IStorageContext> GetAvailableContexts(string path, bool all);
        Stream GetStreamReader(string path, IStorageContext context);
        Stream GetStreamWriter(string path, IStorageContext context);
        IStorageContext RepxContext();
        void Remove(string path, IStorageContext context);
    }

    /// <summary>Report files and folders kept in the database's CfgNode tree under the storage root: a
    /// folder is a node, a file a leaf whose first attribute holds its content (or "!name").</summary>
    public class RepxStorageProvider : IStorageProvider
    {
        class StorageContext : IStorageContext { public bool AllowWrite => true; }
        static readonly IStorageContext context = new StorageContext();

        readonly Login login;
        Session session;
        public RepxStorageProvider(Login login) { this.login = login; }

        /// <summary>The provider's own session of its login, which adds the rows.</summary>
        Session Session => session ??= login.CreateSession(false, true, nameof(RepxStorageProvider));

        IEnumerable<CfgNode> Children(CfgNode node) => Session.GetBusiness().CfgNodes.Where(n => node != null && n.Parent == node);

        static string[] Parts(string path) => path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

        static bool Named(CfgNode node, string name) => string.Equals(node.Name, name, StringComparison.OrdinalIgnoreCase);

        CfgNode Node(string path)
        {
            var node = Session.GetBusiness().CfgNodes[BusinessModule.ConfigStorageGuid];
            foreach (var name in Parts(path))
                node = Children(node).FirstOrDefault(n => Named(n, name));
            return node;
        }

        IEnumerable<string> Names(CfgNode node, string prefix, bool recursive) => Children(node).SelectMany(c =>
            c.Type == CfgNodeType.Leaf ? new[] { prefix + c.Name } : recursive ? Names(c, prefix + c.Name + "/", true) : Enumerable.Empty<string>());

        public IEnumerable<string> GetNames(string path, bool recursive) => Names(Node(path), "", recursive);

        public string[] GetFolders(string path) =>
            Children(Node(path)).Where(c => c.Type == CfgNodeType.Node).Select(c => c.Name).ToArray();

        public IEnumerable<IStorageContext> GetAvailableContexts(string path, bool all) =>
            all || Node(path) != null ? new[] { context } : Array.Empty<IStorageContext>();

        public Stream GetStreamReader(string path, IStorageContext context) =>
            Node(path)?.Attributes.GetFirst() is CfgAttribute a ? new MemoryStream(Encoding.UTF8.GetBytes(a.Value ?? "")) : null;

        public Stream GetStreamWriter(string path, IStorageContext context) => new StoringStream(bytes => Store(path, bytes));

        public IStorageContext RepxContext() => context;

        public void Remove(string path, IStorageContext context) => Delete(Node(path));

        /// <summary>Stores a file, adding the folders and the leaf that are missing.</summary>
        void Store(string path, byte[] bytes)
        {
            var node = Node("");
            var parts = Parts(path);
            for (int i = 0; i < parts.Length; i++)
                node = Children(node).FirstOrDefault(n => Named(n, parts[i])) ?? Session.AddRow(new CfgNode
                {
                    Name = parts[i], Parent = node, Guid = Guid.NewGuid(), Type = i < parts.Length - 1 ? CfgNodeType.Node : CfgNodeType.Leaf
                });
            var attribute = node.Attributes.GetFirst() ?? Session.AddRow(new CfgAttribute { Node = node, Type = AttributeType.Embedded });
            attribute.Value = Encoding.UTF8.GetString(bytes);
            Session.Save();
        }

        void Delete(CfgNode node)
        {
            foreach (var child in Children(node))
                Delete(child);
            foreach (var attribute in node.Attributes)
                attribute.Delete();
            node.Delete();
        }

        /// <summary>A memory stream that hands its bytes over once, when closed.</summary>
        class StoringStream : MemoryStream
        {
            Action<byte[]> store;
            public StoringStream(Action<byte[]> store) { this.store = store; }
            protected override void Dispose(bool disposing)
            {
                var s = store;
                store = null;
                if (disposing) s?.Invoke(ToArray());
                base.Dispose(disposing);
            }
        }
    }
}

namespace Soneta.Business.UI.DxReports
{
    public static class DxReportLoader
    {
        /// <summary>A built-in layout: a blank placeholder named after the resource.</summary>
        public static Stream StreamFromResource(string name) => new MemoryStream(Encoding.UTF8.GetBytes(
            $"<XtraReportsLayoutSerializer SerializerVersion=\"23.2.3.0\" Name=\"{Path.GetFileNameWithoutExtension(name)}\" />"));
    }

    public static class DxReportConsts
    {
        public static readonly string[] StandardFolders =
        {
            "XtraReports", "XtraReports/Nagłówki", "XtraReports/Stopki", "XtraReports/Arkusze stylów",
            "XtraReports/Podraporty", "XtraReports/Wzorce użytkownika"
        };
    }

    /// <summary>Rewrites report-library versions older than 23 (".v21.2", "Version=21.2.5.0") to 23.2.</summary>
    public class DxReportComplianceConverter : IDisposable
    {
        static readonly Regex OldVersion = new(@"(\.v|Version=""?)(\d\d)\.\d+(\.\d+\.\d+)?");
        readonly string code, converted;

        public DxReportComplianceConverter(Stream input, bool leaveOpen) : this(Read(input, leaveOpen), leaveOpen) { }

        public DxReportComplianceConverter(string code, bool leaveOpen)
        {
            this.code = code;
            converted = OldVersion.Replace(code, m => int.Parse(m.Groups[2].Value) >= 23 ? m.Value
                : m.Groups[1].Value + "23.2" + (m.Groups[3].Success ? ".3.0" : ""));
        }

        static string Read(Stream input, bool leaveOpen)
        {
            using var reader = new StreamReader(input, Encoding.UTF8, true, -1, leaveOpen);
            return reader.ReadToEnd();
        }

        /// <summary>The converted text, or null when nothing changed.</summary>
        public Stream Convert() => converted == code ? null : new MemoryStream(Encoding.UTF8.GetBytes(converted));

        /// <summary>Writes the file's changed lines, old and new.</summary>
        public void WriteDiff(string fileName, TextWriter writer, string databaseName)
        {
            writer.WriteLine($"{databaseName}: {fileName}");
            var before = code.Split('\n');
            var after = converted.Split('\n');
            for (int i = 0; i < before.Length; i++)
                if (before[i] != after[i])
                {
                    writer.WriteLine("- " + before[i].TrimEnd('\r'));
                    writer.WriteLine("+ " + after[i].TrimEnd('\r'));
                }
        }

        public void Dispose() { }
    }
}
