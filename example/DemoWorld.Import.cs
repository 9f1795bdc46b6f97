using System;
using Soneta.Core;
using Soneta.Ksiega;

/// <summary>The bulk imports' rows: yearly fiscal periods in the client databases (up to the
/// current year), the EDI definition in the office and in Klient1 only.</summary>
public partial class DemoWorld
{
    public DefXmlNagEDI DefEdi;

    partial void AddImport()
    {
        foreach (var db in new[] { Klient1, Klient2 })
            for (int rok = DateTime.Today.Year - 2; rok <= DateTime.Today.Year; rok++)
                Add(db, new OkresObrachunkowy { Symbol = rok.ToString(), Od = new DateTime(rok, 1, 1), Do = new DateTime(rok, 12, 31) });
        DefEdi = Add(Biuro, new DefXmlNagEDI { Nazwa = "Faktury EDI" });
        Add(Klient1, new DefXmlNagEDI { Nazwa = "Faktury EDI" });
    }
}
