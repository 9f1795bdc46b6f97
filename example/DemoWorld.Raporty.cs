/*
 * For each client database, adds the configuration root node and lets DxConfigurationReportUpdater
 * build the standard report nodes for an Administrator login. It then writes two custom templates
 * through that login's storage provider and adds one snippet.
 */
using System.Text;
using IxmeRa.KonwersjaRaportow;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;

/// <summary>Reports: each client database's report storage with the standard nodes, two custom
/// templates (one with an old report-library version) and a snippet.</summary>
public partial class DemoWorld
{
    partial void AddRaporty()
    {
        foreach (var db in new[] { Klient1, Klient2 })
        {
            Add(db, new CfgNode { Name = "Konfiguracja", Guid = BusinessModule.ConfigStorageGuid });
            var login = new Login(db, "Administrator");
            new DxConfigurationReportUpdater().Initialize(login, 0);
            Wzorzec(login.RepxStorageProvider, "Faktura.repx", $"<XtraReportsLayoutSerializer SerializerVersion=\"23.2.3.0\" Name=\"Faktura {db.Name}\" />");
            // Only this template's control type names report library version 21.2; the first
            // template carries just a 23.2 serializer version.
            Wzorzec(login.RepxStorageProvider, "Archiwum/Paragon.repx", "<XtraReportsLayoutSerializer SerializerVersion=\"21.2.5.0\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, "
                + $"DevExpress.XtraReports.v21.2, Version=21.2.5.0\" Name=\"Paragon {db.Name}\" />");
            Add(db, new DxSnippetFile { Name = "Rabat", Code = "namespace Raporty.Faktury { public class Rabat { public decimal Procent => 5; } }" });
        }
    }

    static void Wzorzec(IStorageProvider repx, string name, string text)
    {
        // Every template lands under the user-templates folder. name may include a subfolder, as
        // Archiwum/Paragon.repx does.
        using var writer = repx.GetStreamWriter("XtraReports/Wzorce użytkownika/" + name, repx.RepxContext());
        writer.Write(Encoding.UTF8.GetBytes(text));
    }
}
