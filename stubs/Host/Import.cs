// Stand-in for the host ERP's API: what the bulk CSV and XML EDI imports use.
using System;
using System.Linq;
using Soneta.Business;

namespace Soneta.Business
{
    /// <summary>Reads CSV text into new rows of a view's row type.</summary>
    public class SessionCsvReader
    {
        public View DataSource { get; set; }
        public Exception ImportException { get; private set; }
        public void Read(string text, bool throwException) { }
    }
}

namespace Soneta.Core
{
    public partial class CoreModule
    {
        public DokEwidencjaTable DokEwidencja => new(Session);
        public DefsXmlNagTable DefsXmlNag => new(Session);
    }

    public class DokEwidencjaTable : Table<DokEwidencji>
    {
        public DokEwidencjaTable(Session s) : base(s) { }
        public Key<DokEwidencji, DateTime> WgData => new(Session, d => d.DataDokumentu);
    }

    public class DefsXmlNagTable : Table<DefXmlNag>
    {
        public DefsXmlNagTable(Session s) : base(s) { }
        public UniqueKey<DefXmlNag, string> WgNazwa => new(Session, d => d.Nazwa);
    }

    public class DefXmlNag : Row
    {
        public string Nazwa { get; set; }
        public void ProcessImport(ImportExportInfo info) { }
        public override string ToString() => Nazwa;
    }

    public class DefXmlNagEDI : DefXmlNag { }

    public class ImportExportInfo
    {
        public bool ReadFile { get; set; }
        public bool AddInfo { get; set; }
        public string FileName { get; set; }
    }
}

namespace Soneta.SrodkiTrwale
{
    public class SrodkiTrwaleModule
    {
        public SrodkiTrwaleModule(Session session) { Session = session; }
        public Session Session { get; }
        public SrodkiTrwaleTable SrodkiTrwale => new(Session);
    }

    public class SrodkiTrwaleTable : Table<SrodekTrwaly>
    {
        public SrodkiTrwaleTable(Session s) : base(s) { }
        public UniqueKey<SrodekTrwaly, string> WgNazwy => new(Session, s => s.Nazwa);
    }

    public class SrodekTrwaly : Row
    {
        public string Nazwa { get; set; }
    }

    public static class SrodkiTrwaleModuleExtensions
    {
        public static SrodkiTrwaleModule GetSrodkiTrwale(this Session session) => session.Get<SrodkiTrwaleModule>();
    }
}

namespace Soneta.Handel
{
    public partial class HandelModule
    {
        public HandelModule(Session session) { Session = session; }
        public Session Session { get; }
        public TowaryModule Towary => new(Session);
    }

    public class TowaryModule
    {
        public TowaryModule(Session session) { Session = session; }
        public Session Session { get; }
        public TowaryTable Towary => new(Session);
    }

    public class TowaryTable : Table<Towar>
    {
        public TowaryTable(Session s) : base(s) { }
        public UniqueKey<Towar, string> WgKodu => new(Session, t => t.Kod);
    }

    public class Towar : Row
    {
        public string Kod { get; set; }
        public string Nazwa { get; set; }
    }

    public static class HandelModuleExtensions
    {
        public static HandelModule GetHandel(this Session session) => session.Get<HandelModule>();
    }
}
