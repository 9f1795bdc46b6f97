// Stand-in for the host ERP's API: what the configuration-parameters import uses (tax settings,
// fiscal periods, the owner, the national business registry).
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Core;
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

        /// <summary>A period of the KPiR type after the database's last one (or from this year's or quarter's start).</summary>
        public static OkresObrachunkowy Nowy(Session session)
        {
            var ksiega = session.GetKsiega();
            var typ = ksiega.Config.KPiR.Typ;
            var rok = typ == TypOkresuObrachunkowego.KsiegowyRok;
            var dzis = DateTime.Today;
            var od = ksiega.OkresyObrach.Select(o => o.Do.AddDays(1))
                .DefaultIfEmpty(new DateTime(dzis.Year, rok ? 1 : (dzis.Month - 1) / 3 * 3 + 1, 1)).Max();
            return new OkresObrachunkowy
            {
                Typ = typ, Od = od, Do = od.AddMonths(rok ? 12 : 3).AddDays(-1),
                Symbol = rok ? od.Year.ToString() : od.Year + "/K" + (od.Month + 2) / 3
            };
        }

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
        /// <summary>The owner's current data, made when the row is added.</summary>
        public WlascicielHistoria Last { get; private set; }
        protected internal override void OnAdded() => Last = new();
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
        /// <summary>The registry's data: NIP to company name and address.</summary>
        public static readonly Dictionary<string, (string Nazwa, string Adres)> Rejestr = new();

        public DaneZGusConfigSlaveDBWorker(Params pars) { Pars = pars; }
        public Params Pars { get; }

        /// <summary>Writes the registry's name and address into the company stamp; a message for a wrong or unknown NIP.</summary>
        public object DaneZGus()
        {
            var nip = (Pars.Nip ?? "").Replace("-", "");
            if (!PoprawnyNip(nip))
                return new MessageBoxInformation("Nieprawidłowy numer NIP: " + Pars.Nip);
            // The registry here is a static dictionary that starts empty, so a NIP that passes the
            // check is found only after callers have filled it; the host's real lookup asks the
            // national business registry itself.
            if (!Rejestr.TryGetValue(nip, out var dane))
                return new MessageBoxInformation("Nie znaleziono w rejestrze podmiotu o numerze NIP " + nip);
            var pieczatka = Pars.Session.GetCore().Config.Firma.Pieczątka;
            pieczatka.Nazwa = dane.Nazwa;
            pieczatka.Adres = dane.Adres;
            return null;
        }

        static bool PoprawnyNip(string nip)
        {
            if (nip.Length != 10 || !nip.All(char.IsAsciiDigit)) return false;
            var wagi = new[] { 6, 5, 7, 2, 3, 4, 5, 6, 7 };
            var suma = wagi.Select((w, i) => w * (nip[i] - '0')).Sum() % 11;
            return suma == nip[9] - '0';
        }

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
