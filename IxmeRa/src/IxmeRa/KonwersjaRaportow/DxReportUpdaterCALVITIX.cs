/*
 * Moves report templates and code snippets between a database's report storage and a ZIP archive,
 * either for one database or for every subordinate database in turn. Export walks the snippet rows
 * and the template storage tree and can pass each item through a compliance converter. It writes
 * the entries, plus a readme of counts and conversion diffs, into an in-memory archive. Import
 * detects how the entry names were encoded, then creates, replaces or removes rows and templates
 * inside one transaction. The public entry points put the session and parameters into instance
 * fields that the private helpers read, and Cleanup resets them and the counters, so one instance
 * runs one operation at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Business.UI.DxReports;
using Soneta.Langs;
using Soneta.Tools;

namespace IxmeRa.KonwersjaRaportow
{
    class DxReportUpdaterCALVITIX
    {
        [TranslateIgnore]
        internal const string SnippetsFolder = "Snippets";

        /// <summary>
        /// Each entry pairs a path prefix under XtraReports with four characters. RecognizeEncoding
        /// compares these with the two characters right after that prefix in an archive entry name.
        /// The first pair selects UTF-8; after that, one character each selects windows-1250 or
        /// ibm852.
        /// </summary>
        [TranslateIgnore]
        static EncodingHeuristic[] EncodingHeuristics = new EncodingHeuristic[]
        {
            new("XtraReports/Arkusze styl", '├', '│', 'ˇ', 'ó'),
            new("XtraReports/Nag", '┼', 'é', '│', 'ł'),
            new("XtraReports/Wzorce u", '┼', '╝', '┐', 'ż'),
        };

        /// <summary>
        /// Name of the archive entry that carries the export summary lines and conversion diffs;
        /// WriteDiff adds it at the end of Export.
        /// </summary>
        internal const string Readme = "readme.txt";
        /// <summary>
        /// Snippet entries are written as Snippets/&lt;folder&gt;/&lt;name&gt;.repx.cs, and
        /// ImportSnippets only picks entries with this ending.
        /// </summary>
        internal const string SnippetsExtension = ".repx.cs";
        const string SnippetsExtension2 = ".cs";

        /// <summary>
        /// Set by Export or Import for the length of one call and cleared by Cleanup; the storage
        /// and row helpers read it, so they only work while such a call is running.
        /// </summary>
        Session Session;
        DxReportExportCALVITIXParams ExportParams;
        DxReportImportCALVITIXParams ImportParams;

        /// <summary>
        /// Per-operation counters: Export fills Exported, Import fills Created, Updated and
        /// Removed, and ImportSummary formats them.
        /// </summary>
        Summary SnippetsInfo;
        Summary TemplatesInfo;

        /// <summary>
        /// Backing field for ReadmeWriter; it stays null until something is written, which is how
        /// WriteDiff knows whether to add a readme entry.
        /// </summary>
        StreamWriter readmeWriter;

        /// <summary>
        /// Kontekst aktywnej firmy, podane przez maszynę akcji.
        /// </summary>
        [Context]
        public Soneta.Business.Context Context { get; set; }

        /// <summary>
        /// Exports every subordinate (IsSlave) database into the folder &lt;database name&gt; under param.Path. It
        /// writes database_name.txt there, which the import later compares to guard against a
        /// renamed folder. The target folder must not already contain those files, or the
        /// extraction throws.
        /// </summary>
        public void EksportujWPNWB(Session session, DxReportExportCALVITIXParams param)
        {
            // The list covers all databases known to the business module; only those whose login
            // reports IsSlave are exported below.
            var databases = StaticsBusinessModule.GetBusiness(session)
                .DBItems.ByName
                .ToList();
            if (Directory.Exists(param.Path))
            {
                foreach (var databaseitem in databases)
                {
                    // Logs into each database with the current session's login so that a separate
                    // session can be created for it.
                    using (LoginHolder h = databaseitem.CreateDatabaseHolder().Login(databaseitem.Session.Login))
                    {
                        Login login = h.GetLogin();
                        if (login.Database.IsSlave)
                        {
                            // A separate session per database; its database name becomes both the
                            // folder name and the content of database_name.txt.
                            using (Session slaveSession = login.CreateSession(false, false))
                            {
                                try
                                {
                                    NamedStream zippedReports = Export(slaveSession, param);
                                    // Nothing selected for export: nothing is written.
                                    if (zippedReports != null)
                                    {
                                        // Unpacks the archive into param.Path/<database name>; a
                                        // database named Db1, for example, ends up in folder Db1
                                        // holding its Snippets and XtraReports entries and
                                        // readme.txt.
                                        ZipFile.ExtractToDirectory(zippedReports.GetStream(), Path.Combine(param.Path, zippedReports.FileName));
                                        using (StreamWriter writer = File.CreateText(Path.Combine(param.Path, zippedReports.FileName, "database_name.txt")))
                                        {
                                            writer.WriteLine(slaveSession.Database.Name);
                                        }
                                    }
                                }
                                finally
                                {
                                    Cleanup();
                                }
                            }
                            Thread.Sleep(1000); // wait for User to be removed from DB (VISUAL MASTER-37)                            
                        }
                    }
                }
            }
            else
                throw new ArgumentException(CoreTools.Translate("Nieprawidłowa ścieżka do zapisu plików"));
        }

        /// <summary>
        /// Imports into each subordinate database whose name matches a subfolder of param.Path, the
        /// layout EksportujWPNWB produces. A folder is used only when the first line of its
        /// database_name.txt equals the database name. It is zipped into a temporary
        /// &lt;name&gt;.zip beside it and read into param.ZipStream, the temporary file is deleted,
        /// and Import's result is logged. A missing database_name.txt makes File.OpenText throw.
        /// </summary>
        public void ImportujWPNWB(Session session, DxReportImportCALVITIXParams param)
        {
            var databases = StaticsBusinessModule.GetBusiness(session)
                .DBItems.ByName
                .ToList();
            if (Directory.Exists(param.Path))
            {
                // Folder names, not full paths, are matched against database names;
                // param.Path/Db1, for example, matches a database named Db1.
                string[] dataArchives = Directory.GetDirectories(param.Path);
                string[] nameArchives = dataArchives.Select(x => Path.GetFileName(x)).ToArray();
                foreach (var databaseItem in databases)
                {
                    using (LoginHolder h = databaseItem.CreateDatabaseHolder().Login(databaseItem.Session.Login))
                    {
                        Login login = h.GetLogin();
                        if (login.Database.IsSlave && nameArchives.Contains(login.Database.Name))
                        {
                            using (Session sessionSlave = login.CreateSession(false, false))
                            {
                                try
                                {
                                    // This cannot be null here, since the condition above has
                                    // already found a folder with this name.
                                    string selectedDataArchive = dataArchives.Where(x => Path.GetFileName(x) == sessionSlave.Database.Name).FirstOrDefault();
                                    using (var reader = File.OpenText(Path.Combine(selectedDataArchive, "database_name.txt")))
                                    {
                                        if (reader.ReadLine() == sessionSlave.Database.Name)
                                        {
                                            // ZipFile.CreateFromDirectory throws if a file with
                                            // this name already exists in param.Path.
                                            string selectedArchive = Path.Combine(param.Path, Path.GetFileName(selectedDataArchive) + ".zip");
                                            ZipFile.CreateFromDirectory(selectedDataArchive, selectedArchive);
                                            // The bytes are copied into memory so the temporary
                                            // archive can be deleted before Import reads them;
                                            // param.ZipStream is overwritten for each database.
                                            param.ZipStream = new NamedStream(Path.GetFileName(selectedDataArchive), File.ReadAllBytes(selectedArchive));
                                            File.Delete(selectedArchive);
                                            // Import returns an error text, null when nothing is
                                            // selected, or the created/updated/removed summary,
                                            // and that text is appended to the log line.
                                            new Log(CoreTools.Translate("Import REPX do baz slave"), true).WriteLine(sessionSlave.Database.Name + ": " + Import(sessionSlave, param));
                                        }
                                    }                
                                }
                                finally
                                {
                                    Cleanup();
                                }
                            }
                            Thread.Sleep(1000); // wait for User to be removed from DB (VISUAL MASTER-37)                            
                        }
                    }
                }
            }
            else
                throw new ArgumentException(CoreTools.Translate("Nieprawidłowa ścieżka do zapisu plików"));
        }


        /// <summary>
        /// Sets the shared fields, builds the archive and clears the shared state in finally, even
        /// when building throws.
        /// </summary>
        public NamedStream Export(Session session, DxReportExportCALVITIXParams parameters)
        {
            try
            {
                Session = session;
                ExportParams = parameters;
                return Export();
            }
            finally
            {
                Cleanup();
            }
        }

        NamedStream Export()
        {
            // Returns null when nothing is selected; EksportujWPNWB then writes nothing.
            if (!ExportParams.ExportSnippets && !ExportParams.ExportTemplates)
                return null;
            // leaveOpen true below keeps this stream alive after the archive is disposed.
            // Disposing the archive writes its central directory, so the stream is only complete
            // after the using block ends.
            var output = new MemoryStream();
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                if (ExportParams.ExportSnippets)
                    ExportSnippets(archive);
                if (ExportParams.ExportTemplates)
                    ExportTemplates(archive);
                WriteDiff(archive);                
            }
            // Rewinds so the caller reads the archive from its start.
            output.Seek(0, SeekOrigin.Begin);

            string filename = Session.Database.Name;
            // The factory returns this same MemoryStream; the name is the database name, which
            // EksportujWPNWB uses as the folder name.
            return new NamedStream(filename ?? "", () => output);
        }

        void ExportSnippets(ZipArchive archive)
        {
            // Materialised before the loop so the total is known for the progress bar and the
            // readme line.
            SystemFile[] systemFiles = GetDatabaseSnippetFiles()
                .ToArray();
            var info = CoreTools.Translate("Eksport snippetów");
            int i = 0;
            foreach (SystemFile file in systemFiles)
            {
                // Maps the row to its archive path; the same path is passed to the converter as
                // the name for its diff.
                string fileName = SnippetFileName(file);
                Progress(fileName, info, ++i, systemFiles.Length);
                ExportSnippet(archive, fileName, file.Code.ToString());
            }
            // Writes, for example, "5/5" after five snippets; ExportSnippet adds one per entry, so
            // both numbers are equal once the loop completes.
            ReadmeWriter.WriteLine($"{info}: {SnippetsInfo.Exported}/{systemFiles.Length}");
        }

        void ExportSnippet(ZipArchive archive, string snippetFile, string snippetCode)
        {
            // Convert returns null when compliance conversion is off or produces nothing, and the
            // original code is then stored unchanged.
            string convertedSnippet = Convert(snippetFile, snippetCode);
            using (Stream zipStream = archive.CreateEntry(snippetFile).Open())
            {
                using (var writer = new StreamWriter(zipStream))
                {
                    writer.Write(convertedSnippet ?? snippetCode);
                }
            }
            SnippetsInfo.Exported++;
        }

        /// <summary>
        /// Builds the folder from the runtime identifier, with the name and the separator before it
        /// cut off. Identifier A/B/Foo with name Foo gives Snippets/A/B/Foo.repx.cs. An identifier
        /// that does not end in the name is used whole as the folder.
        /// </summary>
        string SnippetFileName(SystemFile systemFile)
        {
            string snippetName = systemFile.Name;
            string identifier = systemFile.RuntimeInfo.Identifier;
            string folder = identifier.EndsWith(snippetName) ? identifier.Substring(0, identifier.Length - snippetName.Length - 1) : identifier;
            return $"{SnippetsFolder}/{folder}/{snippetName}{SnippetsExtension}";
        }

        void ExportTemplates(ZipArchive archive)
        {
            // Recursively lists every template path under the XtraReports root; ToArray runs the
            // lazy enumeration while Session is still set.
            string[] reports = GetDatabaseReportNames("XtraReports")
                .ToArray();
            var info = CoreTools.Translate("Eksport wzorców");
            int i = 0;
            foreach (string report in reports)
            {
                Progress(report, info, ++i, reports.Length);
                ExportTemplate(archive, report);
            }
            ReadmeWriter.WriteLine($"{info}: {TemplatesInfo.Exported}/{reports.Length}");
        }

        /// <summary>
        /// Detects a template that only refers to a built-in resource: a stream of at most 128
        /// bytes whose first character is '!' yields the text after it, so "!Name.repx" gives
        /// "Name.repx". Longer streams return null without being read. Short streams that are not
        /// references are rewound to the start, while a matched reference is left after the bytes
        /// read. The stream must report its Length.
        /// </summary>
        internal static string StandardResourceName(Stream stream)
        {
            if (stream.Length > 128) // we only hope
                return null;
            var buffer = new byte[128];
            int readlen = stream.Read(buffer, 0, buffer.Length);
            string str = Encoding.UTF8.GetString(buffer, 0, readlen);
            // readlen > 0 guards str[0] against an empty stream.
            if (readlen > 0 && str[0] == '!')
                return str.Substring(1);
            stream.Seek(0, SeekOrigin.Begin);
            return null;
        }

        /// <summary>
        /// A custom template is written either as stored or in converted form. A resource reference
        /// is replaced by the built-in resource content only when ExportStandardSubreports is set.
        /// Otherwise a reference, like a missing stream, adds no entry and is not counted.
        /// </summary>
        void ExportTemplate(ZipArchive archive, string reportFile)
        {
            using (Stream input = ReadReportStream(reportFile))
            {
                if (input != null)
                {
                    string resources = StandardResourceName(input);
                    if (resources == null)
                    {
                        // Convert restores the input position when it produces nothing, so the
                        // fallback copy starts where StandardResourceName left the stream.
                        using (Stream converted = Convert(reportFile, input))
                        {
                            using (Stream zipStream = archive.CreateEntry(reportFile).Open())
                            {
                                (converted ?? input).CopyTo(zipStream);
                            }
                            TemplatesInfo.Exported++;
                            return;
                        }
                    }
                    else if (ExportParams.ExportStandardSubreports)
                    {
                        // A resource name that cannot be loaded adds no entry and is not counted.
                        using (Stream standard = DxReportLoader.StreamFromResource(resources))
                        {
                            if (standard != null)
                            {
                                using (Stream zipStream = archive.CreateEntry(reportFile).Open())
                                {
                                    standard.CopyTo(zipStream);
                                }
                                TemplatesInfo.Exported++;
                            }
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles state the same way as Export: it sets the shared fields, runs the import, clears
        /// them in finally and returns the text that Import produced.
        /// </summary>
        public string Import(Session session, DxReportImportCALVITIXParams parameters)
        {
            try
            {
                Session = session;
                ImportParams = parameters;
                return Import();
            }
            finally
            {
                Cleanup();
            }
        }

        string Import()
        {
            // ZipStream is optional; when it is null, the using receives null and the early return
            // below reports that no archive was chosen.
            using (Stream input = ImportParams.ZipStream?.GetStream())
            {

                if (input == null)
                {
                    return CoreTools.Translate("Nie wybrano archiwum do importu");
                }
                // Returns null when neither snippets nor templates are selected, before the
                // archive is even opened.
                if (!ImportParams.ImportTemplates && !ImportParams.ImportSnippets)
                    return null;
                ZipArchive archive;
                try
                {
                    // A stream that is not a ZIP ends in the message below rather than an
                    // exception.
                    archive = OpenZipArchiveInProperEncoding(input);
                }                
                catch (InvalidDataException)
                {
                    return CoreTools.Translate("Nieprawidłowe archiwum ZIP");
                }
                using (archive)
                {
                    // The import steps run inside this transaction and are saved only by Commit;
                    // an exception in either step leaves it uncommitted.
                    using (ITransaction trans = Session.Logout(true))
                    {
                        if (ImportParams.ImportSnippets)
                            ImportSnippets(archive);
                        if (ImportParams.ImportTemplates)
                            ImportTemplates(archive);
                        trans.Commit();
                    }
                }
                // Notifies the session of the changes once the transaction is committed and the
                // archive closed.
                Session.InvokeChanged();
            }
            return ImportSummary();
        }

        [Soneta.Langs.TranslateIgnore]
        void ImportSnippets(ZipArchive archive)
        {
            // Only entries under the Snippets prefix that end in .repx.cs are imported; readme.txt
            // and templates are ignored here.
            ZipArchiveEntry[] snippetEntries = archive.Entries
                .Where(e => e.FullName.StartsWith(SnippetsFolder) && e.FullName.EndsWith(SnippetsExtension))
                .ToArray();
            int i = 0;
            var info = CoreTools.Translate("Import snippetów");
            foreach (ZipArchiveEntry entry in snippetEntries)
            {
                Progress(entry.FullName, info, ++i, snippetEntries.Length);
                ImportSnippet(entry);
            }
        }

        void ImportTemplates(ZipArchive archive)
        {
            ZipArchiveEntry[] templateEntries = archive.Entries
                .Where(e => e.FullName.StartsWith("XtraReports") && !e.Name.IsNullOrEmpty())       // skip folders
                .ToArray();
            int i = 0;
            var info = CoreTools.Translate("Import wzorców");
            foreach (ZipArchiveEntry entry in templateEntries)
            {
                Progress(entry.FullName, info, ++i, templateEntries.Length);
                ImportReport(entry);
            }
        }

        /// <summary>
        /// Matches a snippet by its bare file name only, so Snippets/A/B/Foo.repx.cs looks up the
        /// row named Foo whatever its folder. An existing row is overwritten when ReplaceCustom is
        /// set, or else deleted when RemoveCustom is set. A missing row is added only when
        /// CreateNew is set.
        /// </summary>
        void ImportSnippet(ZipArchiveEntry entry)
        {
            string path = Path.GetFileName(entry.FullName);
            string name = path.EndsWith(SnippetsExtension)
                ? path.Substring(0, path.Length - SnippetsExtension.Length)
                : path.EndsWith(SnippetsExtension2)
                    ? path.Substring(0, path.Length - SnippetsExtension2.Length)
                    : path;
            SystemFile systemFile = StaticsBusinessModule.GetBusiness(Session).SystemFiles.ByName[name];
            if (systemFile != null)
            {
                if (ImportParams.ReplaceCustom)
                {
                    string code = GetEntryContents(entry);
                    systemFile.Code = code;
                    // The non-public UpdateIdentifier method is called through reflection with the
                    // new code, after Code has been assigned.
                    systemFile.GetType().GetMethod("UpdateIdentifier", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(systemFile, new[] { code });
                    SnippetsInfo.Updated++;
                }
                else if (ImportParams.RemoveCustom)
                {
                    systemFile.Delete();
                    SnippetsInfo.Removed++;
                }
            }
            else if (ImportParams.CreateNew)
            {
                string code = GetEntryContents(entry);
                // New rows are created as DxSnippetFile, named after the entry.
                systemFile = Session.AddRow(new DxSnippetFile { Name = name, Code = code });
                systemFile.GetType().GetMethod("UpdateIdentifier", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(systemFile, new[] { code });
                SnippetsInfo.Created++;
            }
        }

        /// <summary>
        /// Decides for each template path by looking at the database's current copy. An existing
        /// standard template is replaced only with ReplaceStandard. An existing custom one is
        /// replaced with ReplaceCustom, or else removed with RemoveCustom. A missing one is created
        /// only with CreateNew. Standard templates are never removed here.
        /// </summary>
        void ImportReport(ZipArchiveEntry entry)
        {
            string reportFile = entry.FullName;
            bool standard = false;
            bool exists = false;
            using (Stream existing = ReadReportStream(reportFile))
            {
                if (existing != null)
                {
                    exists = true;
                    // A template counts as standard when its stored content is a resource
                    // reference, as StandardResourceName detects it.
                    standard = StandardResourceName(existing) != null;
                }
            }
            Stream output = null;
            if (exists)
            {
                // && binds tighter than ||, so this reads (standard and ReplaceStandard) or
                // (custom and ReplaceCustom).
                if (standard && ImportParams.ReplaceStandard
                    || !standard && ImportParams.ReplaceCustom)
                {
                    // This is null when no available context allows writing, and nothing is copied
                    // then.
                    output = WriteReportStream(reportFile);
                    TemplatesInfo.Updated++;
                }
                else if (!standard && ImportParams.RemoveCustom)
                {
                    RemoveReport(reportFile);
                    TemplatesInfo.Removed++;
                }
            }
            else if (ImportParams.CreateNew)
            {
                // New templates go to the context returned by RepxContext.
                output = CreateReportStream(reportFile);
                TemplatesInfo.Created++;
            }
            if (output != null)
            {
                using (output)
                {
                    using (Stream input = entry.Open())
                    {
                        input.CopyTo(output);
                        output.Close(); // before releasing ReportLock, allow flush
                    }
                }
            }
        }

        /// <summary>
        /// Builds two lines, snippets first and then templates, each with the created, updated and
        /// removed counts in that order.
        /// </summary>
        string ImportSummary()
        {
            string snippets = CoreTools.TranslateFormat("Snippety: utworzone {0}, zaktualizowane {1}, usunięte {2}\n", SnippetsInfo.Created, SnippetsInfo.Updated, SnippetsInfo.Removed);
            string templates = CoreTools.TranslateFormat("Wzorce: utworzone {0}, zaktualizowane {1}, usunięte {2}\n", TemplatesInfo.Created, TemplatesInfo.Updated, TemplatesInfo.Removed);
            return snippets + templates;
        }

        /// <summary>
        /// Resets the state shared by the helpers; the Summary values live in mutable struct
        /// fields, so Clear changes them in place.
        /// </summary>
        void Cleanup()
        {
            Session = null;
            ImportParams = null;
            SnippetsInfo.Clear();
            TemplatesInfo.Clear();
        }

        /// <summary>
        /// Lazily yields paths joined by DbPath.Combine: the files of a folder first, then those of
        /// each subfolder, depth first. So XtraReports holding file a and subfolder S with file b
        /// yields a's path before b's. Session must still be set while this is enumerated.
        /// </summary>
        IEnumerable<string> GetDatabaseReportNames(string path)
        {
            IStorageProvider provider = Session.Login.RepxStorageProvider;
            IEnumerable<string> files = provider.GetNames(path, false);
            foreach (var file in files)
                yield return DbPath.Combine(path, file);
            string[] folders = provider.GetFolders(path);
            foreach (string directory in folders)
            {
                string subPath = DbPath.Combine(path, directory);
                foreach (var subFile in GetDatabaseReportNames(subPath))
                    yield return subFile;
            }
        }

        IEnumerable<SystemFile> GetDatabaseSnippetFiles()
        {
            return StaticsBusinessModule.GetBusiness(Session).SystemFiles.ByType[SystemFileTypes.DxSnippetFile];
        }

        /// <summary>
        /// Reads through the first available context for the path; a template found in no context
        /// returns null, which both export and import treat as missing.
        /// </summary>
        Stream ReadReportStream(string reportFile)
        {
            IStorageProvider provider = Session.Login.RepxStorageProvider;
            IStorageContext context = provider.GetAvailableContexts(reportFile, false).FirstOrDefault();
            if (context == null)
                return null;
            return provider.GetStreamReader(reportFile, context);
        }

        Stream WriteReportStream(string reportFile)
        {
            IStorageProvider provider = Session.Login.RepxStorageProvider;
            // Unlike reading, writing needs the first context that allows writes.
            IStorageContext context = provider.GetAvailableContexts(reportFile, false).FirstOrDefault(c => c.AllowWrite);
            if (context == null)
                return null;
            return provider.GetStreamWriter(reportFile, context);
        }

        Stream CreateReportStream(string reportFile)
        {
            IStorageProvider provider = Session.Login.RepxStorageProvider;
            IStorageContext context = provider.RepxContext();
            return provider.GetStreamWriter(reportFile, context);
        }

        /// <summary>
        /// A template known to the configuration updater is restored from its standard
        /// configuration instead of being deleted.
        /// </summary>
        void RemoveReport(string reportFile)
        {
            if (DxConfigurationReportUpdater.Find(reportFile) != null)
            {
                RestoreStandardConfig(reportFile);
            }
            else
            {
                RemoveCustomFile(reportFile);
            }
        }

        void RemoveCustomFile(string reportFile)
        {
            IStorageProvider provider = Session.Login.RepxStorageProvider;
            IStorageContext context = provider.RepxContext();
            provider.Remove(reportFile, context);
            // After the file is deleted, this walks up through the parent folders and removes each
            // one left with no files and no subfolders. It stops at the first non-empty folder or
            // at a standard folder, which it never removes. For example, removing
            // XtraReports/A/B/r.repx removes B, then A if that is now empty too.
            for (string directory = DbPath.GetDirectoryName(reportFile); !StandardFolder(directory); directory = DbPath.GetDirectoryName(directory))
            {
                if (!FolderEmpty(provider, directory))
                    break;
                provider.Remove(directory, context);
            }
        }

        bool StandardFolder(string folder)
        {
            return DxReportConsts.StandardFolders.Contains(folder);
        }

        bool FolderEmpty(IStorageProvider provider, string folder)
        {
            return !provider.GetNames(folder, false).Any() && !provider.GetFolders(folder).Any();
        }        

        void RestoreStandardConfig(string reportFile)
        {
            // Rescans the report by its file name alone, without its folder.
            new DxConfigurationReportUpdater { Session = Session, ReportName = DbPath.GetFileName(reportFile) }.Scan();
        }

        // zip seems to store entry file name in IBM852 rather than UTF-8 which is used in .repx files
        // try to match using polish characters from .repx file in some important tokens

        private record struct EncodingHeuristic(string Prefix, char UTF8_1, char UTF8_2, char CP1250, char IBM852);

        /// <summary>
        /// Tests the heuristics in order and returns the first match, and a path needs at least two
        /// characters after the prefix. Matching both UTF-8 characters gives UTF-8; otherwise the
        /// first character alone selects windows-1250 or ibm852. If no heuristic matches, the
        /// result is null.
        /// </summary>
        internal static Encoding RecognizeEncoding(string path)
        {
            foreach (var h in EncodingHeuristics)
            {
                string pfx = h.Prefix;
                if (path.StartsWith(pfx) && path.Length > pfx.Length + 1)
                {
                    char chr1 = path[pfx.Length];
                    char chr2 = path[pfx.Length + 1];
                    if (chr1 == h.UTF8_1 && chr2 == h.UTF8_2)
                        return Encoding.UTF8;
                    if (chr1 == h.CP1250)
                        return Encoding.GetEncoding("windows-1250");
                    if (chr1 == h.IBM852)
                        return Encoding.GetEncoding("ibm852");
                }
            }
            return null;
        }

        static ZipArchive OpenZipArchiveInProperEncoding(Stream stream)
        {
            // Entry names are first decoded as ibm852 and then tested against the heuristics.
            var defaultEncoding = Encoding.GetEncoding("ibm852");
            Encoding recognized = null;

            var archive = new ZipArchive(stream, ZipArchiveMode.Read, true, defaultEncoding);
            // Stops at the first entry whose name matches a heuristic; later entries are not
            // examined.
            foreach (var entry in archive.Entries)
            {
                recognized = RecognizeEncoding(entry.FullName);
                if (recognized != null)
                    break; // no more reading
            }
            // When no entry matched, recognized is null and the archive is reopened with a null
            // name encoding, which leaves the choice to ZipArchive; leaveOpen true lets the same
            // stream be read a second time.
            if (recognized != defaultEncoding)
            {
                archive.Dispose();
                archive = new ZipArchive(stream, ZipArchiveMode.Read, true, recognized);
            }
            return archive;
        }

        /// <summary>
        /// Returns null both when conversion is disabled and when the converter produces nothing;
        /// in the second case it restores the input position so the caller can still copy the
        /// original. A successful conversion also appends its diff to the readme under the file
        /// name and database name. It reads ExportParams, so it serves export only.
        /// </summary>
        Stream Convert(string filename, Stream input)
        {
            if (!ExportParams.DevExpress23Compliance)
                return null;
            long pos = input.Position;
            using (var converter = new DxReportComplianceConverter(input, true))
            {
                var output = converter.Convert();
                if (output != null)
                {
                    converter.WriteDiff(filename, ReadmeWriter, Session.Database.Name);
                }
                else
                {
                    input.Position = pos;
                }
                return output;
            }
        }

        /// <summary>
        /// Text variant used for snippets: it returns the converted code, or null when conversion
        /// is off or yields nothing, and writes the diff only on success.
        /// </summary>
        string Convert(string filename, string code)
        {
            if (!ExportParams.DevExpress23Compliance)
                return null;
            using (var converter = new DxReportComplianceConverter(code, false))
            {
                using (var output = converter.Convert())
                {
                    if (output != null)
                    {
                        using (var reader = new StreamReader(output))
                        {
                            code = reader.ReadToEnd();
                        }
                        converter.WriteDiff(filename, ReadmeWriter, Session.Database.Name);
                        return code;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Created on first use over a memory stream; summary lines and conversion diffs collect
        /// here until WriteDiff copies them into the archive.
        /// </summary>
        StreamWriter ReadmeWriter => readmeWriter ??= new StreamWriter(new MemoryStream());

        /// <summary>
        /// Flushes and rewinds the buffered readme, stores it as readme.txt, then disposes and
        /// clears the writer so the next export starts with an empty readme. Nothing is added when
        /// no line was written.
        /// </summary>
        void WriteDiff(ZipArchive archive)
        {
            if (readmeWriter != null)
            {
                readmeWriter.Flush();
                Stream readme = readmeWriter.BaseStream;
                readme.Seek(0, SeekOrigin.Begin);
                using (var zipStream = archive.CreateEntry(Readme).Open())
                {
                    readme.CopyTo(zipStream);
                }
                readmeWriter.Dispose();
                readmeWriter = null;
            }
        }

        /// <summary>
        /// Reads the whole entry as text; StreamReader decodes UTF-8 unless a byte order mark says
        /// otherwise.
        /// </summary>
        static string GetEntryContents(ZipArchiveEntry entry)
        {
            using (Stream input = entry.Open())
            {
                using (var reader = new StreamReader(input))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Counters held as a mutable record struct in fields, so incrementing
        /// SnippetsInfo.Exported changes the field itself.
        /// </summary>
        record struct Summary(int Exported, int Created, int Updated, int Removed)
        {
            internal void Clear()
            {
                Exported = 0;
                Created = 0;
                Updated = 0;
                Removed = 0;
            }
        }

        /// <summary>
        /// The percentage uses integer division, so item 3 of 8 gives 37. Callers only call this
        /// inside their loops, so of is at least 1.
        /// </summary>
        void Progress(string name, string info, int count, int of)
        {
            TraceInfo.WriteProgressPhase(name);
            TraceInfo.WriteProgress($"{info}: {count}/{of}");
            TraceInfo.SetProgressBar(count * 100 / of);
        }
    }
}
