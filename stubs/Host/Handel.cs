// Stand-in for the host ERP's API: what copying sales documents to a client's database uses
// (sales documents, VAT records, payments, payment methods, transfers).
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Kasa;

namespace Soneta.Core
{
    public enum TypDokumentu { SprzedazFaktura, ZakupFaktura }
    public enum StanEwidencji { Bufor, Zatwierdzony }

    public partial class CoreModule
    {
        public DefDokumentowTable DefDokumentow => new(Session);
        public DefStawekVatTable DefStawekVat => new(Session);
    }

    public class DefDokumentowTable : Table<DefinicjaDokumentu>
    {
        public DefDokumentowTable(Session s) : base(s) { }
        public Key<DefinicjaDokumentu, TypDokumentu> WgTypu => new(Session, d => d.Typ);
        public UniqueKey<DefinicjaDokumentu, string> WgSymbolu => new(Session, d => d.Symbol);
    }

    public class DefinicjaDokumentu : Row
    {
        public string Symbol { get; set; }
        public TypDokumentu Typ { get; set; }
        public override string ToString() => Symbol;
    }

    public class DefStawekVatTable : Table<DefinicjaStawkiVat>
    {
        public DefStawekVatTable(Session s) : base(s) { }
        public UniqueKey<DefinicjaStawkiVat, string> WgKodu => new(Session, d => d.Kod);
    }

    public class DefinicjaStawkiVat : Row
    {
        public string Kod { get; set; }
        public override string ToString() => Kod;
    }

    /// <summary>A record of a document (sales or purchase) with its VAT header and payments.</summary>
    public class DokEwidencji : Row
    {
        public DefinicjaDokumentu Definicja { get; set; }
        public Kontrahent Podmiot { get; set; }
        public string NumerDokumentu { get; set; }
        public string Opis { get; set; }
        public DateTime DataDokumentu { get; set; }
        public DateTime DataEwidencji { get; set; }
        public DateTime DataOperacji { get; set; }
        public DateTime DataWplywu { get; set; }
        public bool PodlegaVAT { get; set; }
        public decimal Wartosc { get; set; }
        public StanEwidencji Stan { get; set; }
        public Row Dokument { get; set; }
        public NagEwidencjiVAT NagEwidencjiVAT => new(this);
        public SubTable<Platnosc> Platnosci => new(Session.Database.Rows.OfType<Platnosc>().Where(p => p.Ewidencja == this));

        /// <summary>Deletes the record with its payments and VAT elements.</summary>
        public override void Delete()
        {
            foreach (var r in Platnosci.Cast<Row>().Concat(NagEwidencjiVAT.Elementy)) r.Delete();
            base.Delete();
        }
        public override string ToString() => NumerDokumentu;
    }
}

namespace Soneta.EwidencjaVat
{
    public class SprzedazEwidencja : Soneta.Core.DokEwidencji { }
    public class ZakupEwidencja : Soneta.Core.DokEwidencji
    {
        /// <summary>A new purchase record comes with one default payment.</summary>
        protected internal override void OnAdded() => Session.AddRow(new Soneta.Kasa.Zobowiazanie(this));
    }

    public enum RodzajZakupuVAT { Towary, Uslugi, SrodkiTrwale }

    public class NagEwidencjiVAT
    {
        readonly Soneta.Core.DokEwidencji dok;
        public NagEwidencjiVAT(Soneta.Core.DokEwidencji dok) { this.dok = dok; }
        public SubTable<ElemEwidencjiVAT> Elementy => new(dok.Session.Database.Rows.OfType<ElemEwidencjiVAT>().Where(e => e.Ewidencja == dok));
    }

    public class ElemEwidencjiVAT : Row
    {
        public Soneta.Core.DokEwidencji Ewidencja { get; set; }
        public string Stawka { get; set; }
        public decimal Netto { get; set; }
        public RodzajZakupuVAT Rodzaj { get; set; }
    }

    public class ElemEwidencjiVATZakup : ElemEwidencjiVAT
    {
        public ElemEwidencjiVATZakup(ZakupEwidencja ewidencja) { Ewidencja = ewidencja; }
        public Soneta.Core.DefinicjaStawkiVat DefinicjaStawki { get; set; }
    }
}

namespace Soneta.Handel
{
    public class DokHandlowe : Table<DokumentHandlowy>
    {
        public DokHandlowe(Session s) : base(s) { }
    }

    public class DokumentHandlowy : Row
    {
        public string Numer { get; set; }
        public bool Zatwierdzony { get; set; }
        public Kontrahent Kontrahent { get; set; }
        public Soneta.Core.DokEwidencji Ewidencja { get; set; }
        public string Note { get; set; } = "";
        public override string ToString() => Numer;
    }
}

namespace Soneta.CRM
{
    public partial class Kontrahent
    {
        public SubTable<RachunekBankowyKontrahenta> Rachunki => new(Session.Database.Rows.OfType<RachunekBankowyKontrahenta>().Where(r => r.Kontrahent == this));
    }

    public class RachunekBankowyKontrahenta : Row
    {
        public RachunekBankowyKontrahenta(Kontrahent kontrahent) { Kontrahent = kontrahent; }
        public Kontrahent Kontrahent { get; }
        public RachunekBankowy Rachunek { get; } = new();
        public bool Domyslne { get; set; }
        public string Numer => Rachunek.Numer.ToString();
    }

    public class RachunekBankowy
    {
        public NumerRachunku Numer { get; } = new();
    }

    public class NumerRachunku
    {
        string digits = "";
        public bool IsEmpty => digits.Length == 0;
        public void Parse(string text) => digits = new string((text ?? "").Where(char.IsLetterOrDigit).ToArray());
        public string ToPlain() => digits;
        public override string ToString() => digits;
    }
}

namespace Soneta.Kasa
{
    public partial class KasaModule
    {
        public KasaModule(Session session) { Session = session; }
        public Session Session { get; }
        public KasaConfig Config => Session.Database.Config<KasaConfig>();
        public SposobyZaplatyTable SposobyZaplaty => new(Session);
    }

    public class KasaConfig
    {
        public OgolneKasa Ogólne { get; } = new();
        public class OgolneKasa { public bool RozliczaniePlatnosciWBuforze { get; set; } }
    }

    public class SposobyZaplatyTable : Table<SposobZaplaty>
    {
        public SposobyZaplatyTable(Session s) : base(s) { }
        public UniqueKey<SposobZaplaty, string> WgNazwy => new(Session, s => s.Nazwa);
    }

    public class SposobZaplaty : Row
    {
        public string Nazwa { get; set; }
        public EwidencjaSP EwidencjaSP { get; set; }
        public override string ToString() => Nazwa;
    }

    /// <summary>A cash or bank register.</summary>
    public class EwidencjaSP : Row
    {
        public string Symbol { get; set; }
        public RachunekBankowy Rachunek { get; } = new();
        public override string ToString() => Symbol;
    }

    public abstract class Platnosc : Row
    {
        protected Platnosc() { }
        protected Platnosc(Soneta.Core.DokEwidencji ewidencja) { Ewidencja = ewidencja; }
        public Soneta.Core.DokEwidencji Ewidencja { get; set; }
        SposobZaplaty sposob;
        /// <summary>Setting the method also sets its cash or bank register.</summary>
        public SposobZaplaty SposobZaplaty
        {
            get => sposob;
            set { sposob = value; EwidencjaSP = value?.EwidencjaSP; }
        }
        public EwidencjaSP EwidencjaSP { get; set; }
        public decimal Kwota { get; set; }
        public DateTime Termin { get; set; }
    }

    public class Naleznosc : Platnosc
    {
        public Naleznosc() { }
        public Naleznosc(Soneta.Core.DokEwidencji ewidencja) : base(ewidencja) { }
    }

    public class Zobowiazanie : Platnosc
    {
        public Zobowiazanie() { }
        public Zobowiazanie(Soneta.Core.DokEwidencji ewidencja) : base(ewidencja) { }
    }

    public class PrzelewBase : Row
    {
        public Kontrahent Podmiot { get; set; }
        public EwidencjaSP EwidencjaSP { get; set; }
        public decimal Kwota { get; set; }
        public bool Zatwierdzony { get; set; }
        public List<PozycjaPrzelewu> Pozycje { get; } = new();
    }

    public class PozycjaPrzelewu
    {
        public Platnosc DokPrzelew { get; set; }
    }

    public class NaliczaniePrzelewowCore
    {
        public List<PrzelewBase> PrzelewyAsList { get; } = new();

        public class Params : ContextBase
        {
            public Params(Context context) : base(context) { }
            public bool ZEwidencjiZrodlowej { get; set; }
            public Soneta.Core.DokEwidencji[] DokEwidencji { get; set; }
            public bool WgTerminowPlatnosci { get; set; }
        }
    }

    public class NaliczaniePrzelewowEwidencjaWorker
    {
        public NaliczaniePrzelewowCore.Params Pars { get; set; }

        /// <summary>Makes one transfer paying the records' payments, or null when there are none.</summary>
        public object Nalicz()
        {
            var platnosci = Pars.DokEwidencji.SelectMany(d => d.Platnosci).ToList();
            if (platnosci.Count == 0) return null;
            var przelew = Pars.Session.AddRow(new PrzelewBase
            {
                Podmiot = Pars.DokEwidencji[0].Podmiot, EwidencjaSP = platnosci[0].EwidencjaSP, Kwota = platnosci.Sum(p => p.Kwota)
            });
            przelew.Pozycje.AddRange(platnosci.Select(p => new PozycjaPrzelewu { DokPrzelew = p }));
            return przelew;
        }
    }

    public static class KasaModuleExtensions
    {
        public static KasaModule GetKasa(this Session session) => session.Get<KasaModule>();
    }
}
