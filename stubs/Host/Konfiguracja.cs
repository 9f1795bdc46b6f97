// Stand-in for the host ERP's API: what the configuration-parameters import uses (tax settings,
// fiscal periods, the owner, the national business registry).
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.CRM;

namespace Soneta.EwidencjaVat
{
    public partial class EwidencjaVatModule
    {
        public EwidencjaVatModule(Session session) { Session = session; }
        public Session Session { get; }
        public EwidencjaVatConfig Config => Session.Database.Config<EwidencjaVatConfig>();
    }

    public class EwidencjaVatConfig
    {
        public OgolneVat Ogólne { get; } = new();
        public class OgolneVat
        {
            public bool FirmaPodlegaVAT { get; set; }
            public bool DokumentyPodlegająVAT { get; set; }
        }
    }

    public static class EwidencjaVatModuleExtensions
    {
        public static EwidencjaVatModule GetEwidencjaVat(this Session session) => session.Get<EwidencjaVatModule>();
    }
}

namespace Soneta.Ksiega
{
    public enum TypOkresuObrachunkowego { KsiegowyRok, KsiegowyKwartał }

    public partial class KsiegaModule
    {
        public KsiegaModule(Session session) { Session = session; }
        public Session Session { get; }
        public KsiegaConfig Config => Session.Database.Config<KsiegaConfig>();
        public OkresyObrachTable OkresyObrach => new(Session);
    }

    public class KsiegaConfig
    {
        public KPiRConfig KPiR { get; } = new();
        public class KPiRConfig { public TypOkresuObrachunkowego Typ { get; set; } }
    }

    public class OkresyObrachTable : Table<OkresObrachunkowy>
    {
        public OkresyObrachTable(Session s) : base(s) { }
        public UniqueKey<OkresObrachunkowy, string> WgSymbolu => new(Session, o => o.Symbol);
        public OkresyKey WgOkresu => new(Session);
        public class OkresyKey : Table<OkresObrachunkowy>
        {
            public OkresyKey(Session s) : base(s) { }

            /// <summary>The latest period ending before the current one (the one holding today) or before today.</summary>
            public OkresObrachunkowy GetPrev()
            {
                var od = this.FirstOrDefault(o => o.Od <= DateTime.Today && DateTime.Today <= o.Do)?.Od ?? DateTime.Today;
                return this.Where(o => o.Do < od).OrderBy(o => o.Do).LastOrDefault();
            }
        }
    }

    public class OkresObrachunkowy : Row
    {
        public string Symbol { get; set; }
        public DateTime Od { get; set; }
        public DateTime Do { get; set; }
        public TypOkresuObrachunkowego Typ { get; set; }
        public static OkresObrachunkowy Nowy(Session session) => new OkresObrachunkowy();
        public override string ToString() => Symbol;
    }

    public static class KsiegaModuleExtensions
    {
        public static KsiegaModule GetKsiega(this Session session) => session.Get<KsiegaModule>();
    }
}

namespace Soneta.CRM
{
    public partial class CRMModule
    {
        public CRMConfig Config => Session.Database.Config<CRMConfig>();
        public UrzedySkarboweTable UrzedySkarbowe => new(Session);
    }

    public class CRMConfig
    {
        public UrzedyConfig Urzędy { get; } = new();
        public class UrzedyConfig
        {
            public UrzadSkarbowy UrządSkarbowy { get; set; }
            public UrzadCentrala UrzadSkarbowyCentrala { get; } = new();
        }
        public class UrzadCentrala { public RachunekKAS KAS { get; } = new(); }
        public class RachunekKAS { public string Numer { get; set; } }
    }

    public class UrzedySkarboweTable : Table<UrzadSkarbowy>
    {
        public UrzedySkarboweTable(Session s) : base(s) { }
        public UniqueKey<UrzadSkarbowy, string> WgKodu => new(Session, u => u.Kod);
    }

    public class UrzadSkarbowy : Row
    {
        public string Kod { get; set; }
        public string Nazwa { get; set; }
        public override string ToString() => Nazwa;
    }

    public partial class Kontrahent
    {
        public SubTable<KontaktOsobaKontrahenta> OsobyKontaktowe => new(Session.Database.Rows.OfType<KontaktOsoba>()
            .Where(k => k.Kontrahent == this).Select(k => new KontaktOsobaKontrahenta { OsobaKontaktowa = k }));
    }

    public class KontaktOsobaKontrahenta
    {
        public KontaktOsoba OsobaKontaktowa { get; set; }
    }
}

namespace Soneta.Kadry
{
    public enum TypProgowPodatkowych { Progresywne, Liniowe }

    public class Wlasciciel : Row
    {
        public WlascicielHistoria Last { get; } = new();
        public NumerRachunkuUSInfo NumerRachunkuUS { get; } = new();
        public class NumerRachunkuUSInfo { public string Numer { get; set; } }
    }

    public class WlascicielHistoria
    {
        public string Imie { get; set; }
        public string Nazwisko { get; set; }
        public string NIP { get; set; }
        public PodatkiInfo Podatki { get; } = new();
        public class PodatkiInfo
        {
            public TypProgowPodatkowych TypProgow { get; set; }
            public UrzadSkarbowy UrzadSkarbowy { get; set; }
        }
    }
}

namespace Soneta.EI
{
    /// <summary>Stands in for the national business registry lookup.</summary>
    public class DaneZGusConfigSlaveDBWorker
    {
        public DaneZGusConfigSlaveDBWorker(Params pars) { Pars = pars; }
        public Params Pars { get; }
        public object DaneZGus() => null;

        public class Params : ContextBase
        {
            public Params(Context context) : base(context) { }
            public string Nip { get; set; }
        }
    }
}

namespace Soneta.Business.UI
{
    public class MessageBoxInformation
    {
        public MessageBoxInformation(string text) { Text = text; }
        public string Text { get; }
    }
}
