/*
 * Tests exporting and importing report layouts (REPX) and snippets between client databases, plus
 * helpers for archive name encodings, database paths and the standard configuration lookup. Repx,
 * Read and Snippet open an Administrator login to read the layout storage or the snippet system
 * files. Import builds a ZIP in memory and calls the updater directly rather than through the
 * host, returning its summary text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using IxmeRa.KonwersjaRaportow;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Tools;
using Xunit;

public class RaportyTests
{
    const string Wzorce = "XtraReports/Wzorce użytkownika/";

    static IStorageProvider Repx(Database db) => new Login(db, "Administrator").RepxStorageProvider;

    static string Read(Database db, string path)
    {
        using var s = Repx(db).GetStreamReader(path, null);
        // A null stream means the path is absent, so Read returns null, which the tests use to
        // check deletions.
        return s == null ? null : new StreamReader(s).ReadToEnd();
    }

    static string Snippet(Database db, string name) =>
        new Login(db, "Administrator").CreateSession(false, false).GetBusiness().SystemFiles.ByName[name]?.RuntimeInfo.Identifier;

    [Fact]
    public void EksportIImportFolderu()
    {
        var world = Host.Start();
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A target folder that does not exist is refused before anything is written.
        var e = Assert.Throws<ArgumentException>(() => Host.Run(world, "Eksport REPX z baz slave", p => ((DxReportExportCALVITIXParams)p).Path = dir + "/brak"));
        Assert.Equal("Nieprawidłowa ścieżka do zapisu plików", e.Message);

        // DevExpress23Compliance makes the export rewrite layouts to 23.2 versions and note the
        // change in readme.txt.
        Host.Run(world, "Eksport REPX z baz slave", p => { var x = (DxReportExportCALVITIXParams)p; x.Path = dir; x.DevExpress23Compliance = true; });
        string k1 = Path.Combine(dir, "Klient1"), k2 = Path.Combine(dir, "Klient2");
        Assert.Equal("Klient1", File.ReadAllLines(Path.Combine(k1, "database_name.txt"))[0]);
        Assert.True(File.Exists(Path.Combine(k1, "Snippets/Raporty/Faktury/Rabat.repx.cs")));
        // The footer layout is not written to the export.
        Assert.False(File.Exists(Path.Combine(k1, "XtraReports/Stopki/stopka")));
        Assert.Contains("v23.2, Version=23.2.3.0", File.ReadAllText(Path.Combine(k1, Wzorce + "Archiwum/Paragon.repx")));
        Assert.Contains("+ <XtraReportsLayoutSerializer SerializerVersion=\"23.2.3.0\"", File.ReadAllText(Path.Combine(k1, "readme.txt")));

        File.WriteAllText(Path.Combine(k1, Wzorce + "Faktura.repx"), "<Zmieniona />");
        File.Delete(Path.Combine(k1, Wzorce + "Archiwum/Paragon.repx"));
        File.WriteAllText(Path.Combine(k1, Wzorce + "Nota.repx"), "<Nota />");
        File.WriteAllText(Path.Combine(k2, Wzorce + "Faktura.repx"), "<Zmieniona />");
        // Klient2's folder is relabelled as Klient1, and afterwards Klient2 keeps its own Faktura
        // layout, so the name file decides which database a folder goes to.
        File.WriteAllText(Path.Combine(k2, "database_name.txt"), "Klient1");
        Host.Run(world, "Import REPX do baz slave", p => ((DxReportImportCALVITIXParams)p).Path = dir);
        Assert.Equal("<Zmieniona />", Read(world.Klient1, Wzorce + "Faktura.repx"));
        Assert.Equal("<Nota />", Read(world.Klient1, Wzorce + "Nota.repx"));
        // Deleting a file from the folder does not delete it from the database; the stored layout
        // keeps its v21.2 version.
        Assert.Contains("v21.2", Read(world.Klient1, Wzorce + "Archiwum/Paragon.repx"));
        Assert.Contains("Faktura Klient2", Read(world.Klient2, Wzorce + "Faktura.repx"));
        // Import leaves the folder holding only the two database subfolders.
        Assert.Equal(new[] { "Klient1", "Klient2" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Order());
        Directory.Delete(dir, true);
    }

    static string Import(DemoWorld world, Action<DxReportImportCALVITIXParams> set, params (string Name, string Text)[] files)
    {
        // leaveOpen true keeps the memory stream usable after disposing the archive writes its
        // directory, so ToArray gets a complete ZIP.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var f in files)
                using (var w = new StreamWriter(archive.CreateEntry(f.Name).Open()))
                    w.Write(f.Text);
        var prms = new DxReportImportCALVITIXParams(Context.Empty) { ZipStream = new NamedStream("Klient1", zip.ToArray()) };
        set(prms);
        return new DxReportUpdaterCALVITIX().Import(new Login(world.Klient1, "Administrator").CreateSession(false, false), prms);
    }

    [Fact]
    public void ImportTworzyZastepujeIUsuwa()
    {
        var world = Host.Start();
        // stopka and lista are standard layout paths; nowy is a new user template inside nested
        // folders.
        const string stopka = "XtraReports/Stopki/stopka", lista = "XtraReports/Nagłówki/nagłówek - lista", nowy = Wzorce + "Kadry/2024/Lista płac.repx";
        // By default the standard footer is not replaced and keeps its standard marker, the
        // existing Faktura and Rabat are updated, and the new template and Marza are created.
        Assert.Equal("Snippety: utworzone 1, zaktualizowane 1, usunięte 0\nWzorce: utworzone 1, zaktualizowane 1, usunięte 0\n",
            Import(world, p => { }, (stopka, "<Stopka />"), (Wzorce + "Faktura.repx", "<Faktura />"), (nowy, "<Lista />"),
                ("Snippets/Raporty/Rabat.repx.cs", "namespace Nowe.Rabaty { class Rabat { } }"), ("Snippets/Marza.repx.cs", "class Marza { }")));
        Assert.Equal("!Stopka.repx", Read(world.Klient1, stopka));
        Assert.Equal("<Faktura />", Read(world.Klient1, Wzorce + "Faktura.repx"));
        Assert.Equal("<Lista />", Read(world.Klient1, nowy));
        // The identifier follows the namespace and class, Nowe.Rabaty.Rabat giving
        // Nowe/Rabaty/Rabat, while Marza with no namespace gives just Marza.
        Assert.Equal("Nowe/Rabaty/Rabat", Snippet(world.Klient1, "Rabat"));
        Assert.Equal("Marza", Snippet(world.Klient1, "Marza"));

        // ReplaceStandard lets the standard footer be overwritten, counted as an update.
        Assert.Contains("Wzorce: utworzone 0, zaktualizowane 1,", Import(world, p => p.ReplaceStandard = true, (stopka, "<Stopka />")));
        Assert.Equal("<Stopka />", Read(world.Klient1, stopka));

        // Empty entries with RemoveCustom mark items for removal: standard paths go back to their
        // standard markers and the custom template and Marza snippet are deleted.
        Assert.Equal("Snippety: utworzone 0, zaktualizowane 0, usunięte 1\nWzorce: utworzone 0, zaktualizowane 0, usunięte 2\n",
            Import(world, p => { p.ReplaceCustom = false; p.RemoveCustom = true; }, (stopka, ""), (lista, ""), (nowy, ""), ("Snippets/Marza.repx.cs", "")));
        Assert.Equal("!Stopka.repx", Read(world.Klient1, stopka));
        Assert.Equal("!NaglowekLista.repx", Read(world.Klient1, lista));
        Assert.Null(Read(world.Klient1, nowy));
        // Only Archiwum remains under the user templates, so the emptied Kadry/2024 folders were
        // removed too.
        Assert.Equal(new[] { "Archiwum" }, Repx(world.Klient1).GetFolders(Wzorce));
        Assert.Null(Snippet(world.Klient1, "Marza"));

        var nieZip = new DxReportImportCALVITIXParams(Context.Empty) { ZipStream = new NamedStream("Klient1", Encoding.UTF8.GetBytes("<Faktura />")) };
        // Bytes that are not a ZIP give this message instead of an exception.
        Assert.Equal("Nieprawidłowe archiwum ZIP", new DxReportUpdaterCALVITIX().Import(new Login(world.Klient1, "Administrator").CreateSession(false, false), nieZip));
    }

    [Fact]
    public void KodowanieNazwWArchiwum()
    {
        // Code page encodings such as windows-1250 and ibm852 need this provider registered before
        // GetEncoding can return them.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var ibm852 = Encoding.GetEncoding("ibm852");
        // Each name is encoded with one encoding and read back as ibm852, as an archive entry
        // without the UTF-8 flag appears; RecognizeEncoding must name the encoding used, and it
        // returns null for an ASCII-only name or one cut before any non-ASCII letter.
        foreach (var name in new[] { "XtraReports/Arkusze stylów/a", "XtraReports/Nagłówki/a", Wzorce + "a" })
            foreach (var encoding in new[] { "utf-8", "windows-1250", "ibm852" })
                Assert.Equal(encoding, DxReportUpdaterCALVITIX.RecognizeEncoding(ibm852.GetString(Encoding.GetEncoding(encoding).GetBytes(name)))?.WebName);
        Assert.Null(DxReportUpdaterCALVITIX.RecognizeEncoding("Snippets/Raporty/Rabat.repx.cs"));
        Assert.Null(DxReportUpdaterCALVITIX.RecognizeEncoding("XtraReports/Wzorce u"));
    }

    [Fact]
    public void SciezkiBazy()
    {
        // Paths use forward slashes, a trailing slash on the parent is not doubled, an empty
        // parent adds no slash, and backslashes are accepted on input.
        Assert.Equal("XtraReports/Stopki", DbPath.Combine("XtraReports", "Stopki"));
        Assert.Equal("XtraReports/Stopki", DbPath.Combine("XtraReports/", "Stopki"));
        Assert.Equal("Stopki", DbPath.Combine("", "Stopki"));
        Assert.Equal(Wzorce + "Kadry", DbPath.GetDirectoryName(Wzorce + "Kadry/Lista.repx"));
        Assert.Equal("XtraReports", DbPath.GetDirectoryName("XtraReports\\Stopki"));
        Assert.Equal("", DbPath.GetDirectoryName("XtraReports"));
        Assert.Equal("stopka", DbPath.GetFileName("XtraReports/Stopki/stopka"));
        Assert.Equal("stopka", DbPath.GetFileName("stopka"));
    }

    [Fact]
    public void SzukanieWKonfiguracjiStandardowej()
    {
        // Find maps a database path to its standard configuration entry, accepting backslashes but
        // matching case exactly, and finds nothing for a user template.
        Assert.Equal("Stopka.repx", DxConfigurationReportUpdater.Find("XtraReports/Stopki/stopka").FileName);
        Assert.Equal("Podpisy.repx", DxConfigurationReportUpdater.Find("XtraReports\\Podraporty\\podpisy").FileName);
        Assert.Equal("Nagłówki", DxConfigurationReportUpdater.Find("XtraReports/Nagłówki").Name);
        Assert.Null(DxConfigurationReportUpdater.Find("XtraReports/Stopkix"));
        Assert.Null(DxConfigurationReportUpdater.Find("xtrareports/Stopki"));
        Assert.Null(DxConfigurationReportUpdater.Find(Wzorce + "Faktura.repx"));
    }
}
