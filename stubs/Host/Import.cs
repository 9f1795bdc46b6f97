// Stand-in for the host ERP's API: what the bulk CSV and XML EDI imports use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Soneta.Business;
using Soneta.Ksiega;

namespace Soneta.Business
{
    /// <summary>Reads CSV text into new rows of a view's row type.</summary>
    public class SessionCsvReader
    {
        public View DataSource { get; set; }
        public Exception ImportException { get; private set; }

        /// <summary>Header of property names, then one new row a line; bad lines are skipped and reported.</summary>
        public void Read(string text, bool throwException)
        {
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            char sep = ";\t,".FirstOrDefault(lines[0].Contains, ';');
            var names = lines[0].Split(sep).Select(n => n.Trim().Trim('"')).ToArray();
            var okres = DataSource.RowType.GetProperties().FirstOrDefault(p => p.PropertyType == typeof(OkresObrachunkowy));
            var errors = new List<string>();
            ImportException = null;
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0)
                    continue;
                try
                {
                    var values = lines[i].Split(sep);
                    if (values.Length != names.Length)
                        throw new Exception("zła liczba kolumn");
                    var row = (Row)Activator.CreateInstance(DataSource.RowType);
                    if (okres != null && DataSource.Context != null && DataSource.Context.Get(out OkresObrachunkowy o))
                        okres.SetValue(row, o);
                    for (int j = 0; j < names.Length; j++)
                    {
                        var p = DataSource.RowType.GetProperty(names[j]) ?? throw new Exception("nieznana kolumna " + names[j]);
                        var v = values[j].Trim().Trim('"');
                        if (v.Length > 0)
                            p.SetValue(row, Convert(p.PropertyType, v));
                    }
                    DataSource.Session.AddRow(row);
                }
                catch (Exception e)
                {
                    errors.Add("Wiersz " + (i + 1) + ": " + e.Message);
                    ImportException = new Exception(string.Join("; ", errors), e);
                    if (throwException)
                        throw ImportException;
                }
            }
        }

        /// <summary>A row is found by its code or name; other values by their type (dot or comma decimals).</summary>
        object Convert(Type type, string v)
        {
            if (type == typeof(string))
                return v;
            if (typeof(Row).IsAssignableFrom(type))
                return DataSource.Session.Database.Rows.FirstOrDefault(r => type.IsInstanceOfType(r)
                    && new[] { "Kod", "Symbol", "Nazwa" }.Any(n => Equals(type.GetProperty(n)?.GetValue(r), v)))
                    ?? throw new Exception("nie znaleziono " + type.Name + " " + v);
            if (type.IsEnum)
                return Enum.Parse(type, v, true);
            return System.Convert.ChangeType(v.Replace(',', '.'), type, CultureInfo.InvariantCulture);
        }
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

        /// <summary>Loads the file as XML and adds one document record numbered from it.</summary>
        public void ProcessImport(ImportExportInfo info)
        {
            var xml = XDocument.Load(info.FileName);
            Session.AddRow(new DokEwidencji { NumerDokumentu = xml.Descendants("Numer").FirstOrDefault()?.Value ?? System.IO.Path.GetFileNameWithoutExtension(info.FileName) });
        }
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
        public Soneta.Ksiega.OkresObrachunkowy Okres { get; set; }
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
