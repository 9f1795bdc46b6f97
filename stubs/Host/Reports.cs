// Stand-in for the host ERP's API: report storage (the CfgNode tree), system files and snippets,
// and the report library's helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        void UpdateIdentifier(string code) { }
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

    /// <summary>Report files and folders kept in the database's CfgNode tree.</summary>
    public class RepxStorageProvider : IStorageProvider
    {
        readonly Login login;
        public RepxStorageProvider(Login login) { this.login = login; }
        public IEnumerable<string> GetNames(string path, bool recursive) => Array.Empty<string>();
        public string[] GetFolders(string path) => Array.Empty<string>();
        public IEnumerable<IStorageContext> GetAvailableContexts(string path, bool all) => Array.Empty<IStorageContext>();
        public Stream GetStreamReader(string path, IStorageContext context) => null;
        public Stream GetStreamWriter(string path, IStorageContext context) => null;
        public IStorageContext RepxContext() => null;
        public void Remove(string path, IStorageContext context) { }
    }
}

namespace Soneta.Business.UI.DxReports
{
    public static class DxReportLoader
    {
        public static Stream StreamFromResource(string name) => new MemoryStream();
    }

    public static class DxReportConsts
    {
        public static readonly string[] StandardFolders = { "XtraReports" };
    }

    public class DxReportComplianceConverter : IDisposable
    {
        public DxReportComplianceConverter(Stream input, bool leaveOpen) { }
        public DxReportComplianceConverter(string code, bool leaveOpen) { }
        public Stream Convert() => null;
        public void WriteDiff(string fileName, TextWriter writer, string databaseName) { }
        public void Dispose() { }
    }
}
