// Stand-in for the host ERP's API: the modules of a session and the rows that several jobs share.
// Modules and shared rows are partial: each job's file adds what only that job needs.
using System.Linq;
using Soneta.Business;

namespace Soneta.Core
{
    public partial class CoreModule
    {
        public CoreModule(Session session) { Session = session; }
        public Session Session { get; }
        public CoreConfig Config => Session.Database.Config<CoreConfig>();
    }

    public class CoreConfig
    {
        public Soneta.Core.Config.FirmaConfig Firma { get; } = new();
    }

    public static class CoreModuleExtensions
    {
        public static CoreModule GetCore(this Session session) => session.Get<CoreModule>();
    }
}

namespace Soneta.Core.Config
{
    public class FirmaConfig
    {
        public Pieczatka Pieczątka { get; } = new();
    }

    /// <summary>The company stamp: name, tax id and address.</summary>
    public class Pieczatka
    {
        public string Nazwa { get; set; } = "";
        public string NIP { get; set; } = "";
        public string Adres { get; set; } = "";
    }
}

namespace Soneta.CRM
{
    public partial class CRMModule
    {
        public CRMModule(Session session) { Session = session; }
        public Session Session { get; }
        public KontrahenciTable Kontrahenci => new(Session);
    }

    public class KontrahenciTable : Table<Kontrahent>
    {
        public KontrahenciTable(Session s) : base(s) { }
        public Key<Kontrahent, string> WgNIP => new(Session, k => k.NIP);
        public UniqueKey<Kontrahent, string> WgKodu => new(Session, k => k.Kod);
    }

    public partial class Kontrahent : Row
    {
        public string Kod { get; set; }
        public string Nazwa { get; set; }
        public string NIP { get; set; }
        public override string ToString() => Kod ?? Nazwa;
    }

    public static class CRMModuleExtensions
    {
        public static CRMModule GetCRM(this Session session) => session.Get<CRMModule>();
    }
}
