/*
 * Adds a menu action to the database list that exports report definitions through
 * DxReportUpdaterCALVITIX, using the export parameters taken from the context. The action is shown
 * only when the current database is not a slave.
 */
using IxmeRa;
using IxmeRa.KonwersjaRaportow;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Business.UI.DxReports;
using Soneta.Types;
using Soneta.Ksiega;
using System;
using System.Net.Mail;

[assembly: Worker(typeof(KonwersjaRaportow.ExportujRaporty), typeof(DBItems))]

namespace KonwersjaRaportow{
    public class ExportujRaporty : BaseWorker{
        [Context]
        public DxReportExportCALVITIXParams dxReportExportParams { get; set; }

        [Action("Eksport REPX z baz slave", Priority = 1002, Target = ActionTarget.Menu, Mode = ActionMode.Progress | ActionMode.ReadOnlySession | ActionMode.SingleSession | ActionMode.Session | ActionMode.Shortcut | ActionMode.Press | ActionMode.OnlineDisabled)]
        public void Eksportuj(){
            var ex = new DxReportUpdaterCALVITIX();
            
            ex.EksportujWPNWB(Context.Session,dxReportExportParams);
        }
        public static bool IsVisibleEksportuj(Context cx){
            if (!cx.Get(out UILocation location))
                return false;

            // The action is visible on the DBItems define page or in a folder whose path ends with
            // PracaNaWieluBazach/BazyDanych. In either place it stays hidden when the logged-in
            // database is a slave, and it is hidden everywhere else.
            if ((location.PageType?.Name == "UIDefinePage" && location.PageXmlName == "DBItems" )
            || (location.FolderNormalizedPath?.EndsWith("PracaNaWieluBazach/BazyDanych") ?? false))
                return !cx.Session.Login.Database.IsSlave;
            return false;
        }
    }
}
