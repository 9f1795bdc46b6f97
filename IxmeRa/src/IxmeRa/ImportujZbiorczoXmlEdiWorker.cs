/*
 * Imports XML EDI files into every selected database from a subfolder of DirectoryPath whose name
 * matches the database name. The database's own EDI header definition, found by the name of the
 * selected DefinicjaNagXml, processes each file in a separate transaction. The session is saved
 * once per database. A missing subfolder, missing files or a missing definition is reported, and
 * that database is skipped. Per-file exceptions are logged with the file path, and the loop
 * continues with the next file.
 */
using System;
using System.Linq;
using Soneta.Types;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Tools;
using Soneta.Core;
using Soneta.Business.UI;
using System.IO;

[assembly: Worker(typeof(IxmeRa.ImportujZbiorczoXmlEdiWorker), typeof(DBItems))]

namespace IxmeRa
{
    /// <summary>
    /// Zbiorczy import Xml EDI
    /// </summary>
    public class ImportujZbiorczoXmlEdiWorker : BaseDBItemsWorker
    {
        [Context]
        public ImportujZbiorczoXmlEdiWorkerParams Prms { get; set; }

        [Action("Importuj zbiorczo/Pliki XML (EDI)",
            Mode = ActionMode.SingleSession | ActionMode.ConfirmSave)]
        public object Importuj()
        {
            Reset("Importuj zbiorczo pliki XML (EDI)");

            // Only folder names are compared with dbi.Name, exactly. With no subfolders at all,
            // the whole run aborts.
            string[] folders = Directory.EnumerateDirectories(Prms.DirectoryPath).Select(p => Path.GetFileName(p)).ToArray();
            if (folders.Length == 0)
                throw new Exception("Brak podfolderów w zadanym folderze");

            DBItem[] items = GetDBItems();
            Log progressLog = new Log("Progress");

            int i = 0;
            foreach (DBItem dbi in items)
            {
                progressLog.WriteLine("Baza " + dbi.Name);
                progressLog.WriteLine(new Percent(i++, items.Length));

                if (!folders.Contains(dbi.Name))
                {
                    Error(dbi.Name, "Nie znaleziono podfoldera");
                    continue;
                }

                // Every file in the subfolder is taken, whatever its extension. Files the
                // definition cannot process fail one by one in the loop below.
                string[] files = Directory.EnumerateFiles(Path.Combine(Prms.DirectoryPath, dbi.Name)).ToArray();
                if (files.Length == 0)
                {
                    Error(dbi.Name, "Nie znaleziono plików");
                    continue;
                }
                using (DBItemWrapper wrapper = new DBItemWrapper(dbi))
                using (Session session = wrapper.CreateSession())
                {
                    // The definition is looked up by name in each target database, so each
                    // database needs its own definition with that name. Otherwise the session is
                    // closed without saving and the database is skipped.
                    DefXmlNag defNag = session.GetCore().DefsXmlNag.WgNazwa[Prms.DefinicjaNagXml.Nazwa];
                    if (defNag == null)
                    {
                        Error(dbi.Name, "Nie znaleziono definicji EDI");
                        continue;
                    }
                    foreach (string f in files)
                    {
                        try
                        {
                            using (ITransaction t = session.Logout(true))
                            {
                                ImportExportInfo info = new ImportExportInfo
                                {
                                    ReadFile = true,
                                    AddInfo = true,
                                    FileName = f
                                };
                                // With ReadFile set and FileName given, the definition reads the
                                // file itself. Commit follows only if ProcessImport does not
                                // throw.
                                defNag.ProcessImport(info);
                                t.Commit();
                            }
                        }
                        catch (Exception e)
                        {
                            Error(dbi.Name, f + " - " + e.Message);
                        }
                    }
                    session.Save();
                }
            }
            
            return PrepareMessage();
        }
    }

    public class ImportujZbiorczoXmlEdiWorkerParams : ContextBase
    {
        [Caption("Folder")]
        public string DirectoryPath { get; set; } = "";
        [Caption("Definicja komunikatu")]
        public DefXmlNagEDI DefinicjaNagXml { get; set; }

        public ImportujZbiorczoXmlEdiWorkerParams(Context context)
            : base(context)
        { }
    }

}
