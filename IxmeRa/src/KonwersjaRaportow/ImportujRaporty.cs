/*
 * Adds a menu action to the database list that imports report definitions through
 * DxReportUpdaterCALVITIX, using the import parameters taken from the context. Visibility follows
 * the same rules as the export action.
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

[assembly: Worker(typeof(KonwersjaRaportow.ImportujRaporty), typeof(DBItems))]

namespace KonwersjaRaportow{
    public class ImportujRaporty : BaseWorker{
        [Context]
        public DxReportImportCALVITIXParams dxReportImportParams { get; set; }

        [Action("Import REPX do baz slave", Priority = 1002, Target = ActionTarget.Menu, Mode = ActionMode.Progress | ActionMode.ReadOnlySession | ActionMode.SingleSession | ActionMode.Session | ActionMode.Shortcut | ActionMode.Press | ActionMode.OnlineDisabled)]
        public void Importuj(){
            var ex = new DxReportUpdaterCALVITIX();
            
            ex.ImportujWPNWB(Context.Session,dxReportImportParams);
        }
        public static bool IsVisibleImportuj(Context cx){
            if (!cx.Get(out UILocation location))
                return false;

            // The action shows on the DBItems define page or under a folder path ending in
            // PracaNaWieluBazach/BazyDanych, and only when the current login database is not a
            // slave. Without a UILocation in the context, it returns false.
            if ((location.PageType?.Name == "UIDefinePage" && location.PageXmlName == "DBItems" )
            || (location.FolderNormalizedPath?.EndsWith("PracaNaWieluBazach/BazyDanych") ?? false))
                return !cx.Session.Login.Database.IsSlave;
            return false;
        }
    }
}
