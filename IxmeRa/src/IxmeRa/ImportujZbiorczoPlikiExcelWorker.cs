/*
 * Imports CSV or TSV files into every selected database from a subfolder of Prms.Folder whose name
 * matches the database name. For each database, files with a .csv or .tsv extension whose names
 * fit the wildcard mask are read one by one into a view chosen by RodzajDanych. The view's context
 * carries an accounting period. Each file runs in its own transaction, and the session is saved
 * once after all files. A missing subfolder or a lack of matching files is reported, and that
 * database is skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Soneta.Types;
using Soneta.Business;
using Soneta.Tools;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Ksiega;
using Soneta.SrodkiTrwale;
using Soneta.Business.Db;
using System.IO;
using System.Text.RegularExpressions;

[assembly: Worker(typeof(IxmeRa.ImportujZbiorczoPlikiExcelWorker), typeof(DBItems))]


namespace IxmeRa
{
    /// <summary>
    /// Zbiorczy import danych z plików csv
    /// </summary>
    public class ImportujZbiorczoPlikiExcelWorker : BaseDBItemsWorker
    {
        [Context]
        public ImportujZbiorczoPlikiExcelWorkerParams Prms { get; set; }

        [Action("Importuj zbiorczo/Dane z plików csv",
            Mode = ActionMode.SingleSession | ActionMode.ConfirmSave)]
        public object Importuj()
        {
            Reset("Importuj zbiorczo dane z plików csv");

            // Only folder names are kept, and they are compared with dbi.Name exactly and
            // case-sensitively. With no subfolders at all, the whole run aborts before any
            // database is opened.
            string[] folders = Directory.EnumerateDirectories(Prms.Folder).Select(p => Path.GetFileName(p)).ToArray();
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

                string[] files = ApplyMask(Directory.EnumerateFiles(Path.Combine(Prms.Folder, dbi.Name))).ToArray();
                if (files.Length == 0)
                {
                    Error(dbi.Name, "Nie znaleziono plików");
                    continue;
                }

                using (DBItemWrapper wrapper = new DBItemWrapper(dbi))
                using (Session session = wrapper.CreateSession())
                {

                    foreach (string f in files)
                    {
                        try
                        {
                            using (ITransaction t = session.Logout(true))
                            {
                                string text = File.ReadAllText(f);
                                View view = GetView(session);
                                Context c = Context.Empty.Clone(session);
                                // The period is looked up by symbol when one is given. When the
                                // symbol is blank, or the lookup yields null, the code falls back
                                // to WgOkresu.GetPrev().
                                OkresObrachunkowy okres = string.IsNullOrWhiteSpace(Prms.SymbolOkresu) ? null : session.GetKsiega().OkresyObrach.WgSymbolu[Prms.SymbolOkresu];
                                if (okres == null)
                                    okres = session.GetKsiega().OkresyObrach.WgOkresu.GetPrev();
                                c.Set(okres);
                                view.Context = c;
                                SessionCsvReader csv = new SessionCsvReader() {DataSource = view};
                                csv.Read(text, false);
                                t.Commit();
                                // The reader's ImportException is checked only after Commit, so a
                                // problem it reports is logged but the transaction is still
                                // committed.
                                if (csv.ImportException != null)
                                    Error(dbi.Name, csv.ImportException.Message);
                            }
                        }
                        catch (Exception e)
                        {
                            // A thrown exception leaves this file's transaction uncommitted. It is
                            // logged with the file path, and the loop moves on to the next file.
                            Error(dbi.Name, f + " - " + e.Message);
                        }
                    }
                    session.Save();
                }
            }
            
            return PrepareMessage();
        }

        /// <summary>
        /// Keeps files whose extension is exactly ".csv" or ".tsv", so "a.CSV" is excluded. The
        /// mask is matched against the name without its extension.
        /// </summary>
        private IEnumerable<string> ApplyMask(IEnumerable<string> files)
        {
            foreach (string file in files)
            {
                string ext = Path.GetExtension(file);
                if (ext == ".csv" || ext == ".tsv")
                    if (this.CheckMask(Path.GetFileNameWithoutExtension(file)))
                        yield return file;
            }
        }

        /// <summary>
        /// Any RodzajDanych value outside the four cases throws. Importuj calls this inside its
        /// per-file try, so the exception is logged for each file.
        /// </summary>
        private View GetView(Session s)
        {
            switch (Prms.RodzajDanych)
            {
                case RodzajDanychImportuExcel.SrodkiTrwale:
                    return s.GetSrodkiTrwale().SrodkiTrwale.WgNazwy.CreateView();
                case RodzajDanychImportuExcel.DokumentyEwidencji:
                    return s.GetCore().DokEwidencja.WgData.CreateView();
                case RodzajDanychImportuExcel.Kontrahenci:
                    return s.GetCRM().Kontrahenci.WgKodu.CreateView();
                case RodzajDanychImportuExcel.Towary:
                    return s.GetHandel().Towary.Towary.WgKodu.CreateView();
                default:
                    throw new ArgumentOutOfRangeException("RodzajDanych");
            }
            
        }

        private bool CheckMask(string fileName)
        {
            // Turns a wildcard mask into a regex matched against the whole name, ignoring case:
            // "*" means any run of characters, "?" one character, and every other character itself.
            // For example, "fv*" matches "FV_2" but not "xfv".
            Regex mask = new Regex("^" + Regex.Escape(Prms.MaskaPlikow).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            return mask.IsMatch(fileName);
        }
    }

    public class ImportujZbiorczoPlikiExcelWorkerParams : ContextBase
    {
        [Caption("Folder")]
        public string Folder { get; set; } = "";
        [Caption("Maska plików")]
        public string MaskaPlikow { get; set; } = "*";
        [Caption("Definicja komunikatu")]
        public RodzajDanychImportuExcel RodzajDanych { get; set; }
        [Caption("Symbol okr. obrach.")]
        public string SymbolOkresu { get; set; }

        public ImportujZbiorczoPlikiExcelWorkerParams(Context context)
            : base(context)
        { }
    }
}
