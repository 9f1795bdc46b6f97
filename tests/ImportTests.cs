/*
 * Exercises the two bulk import actions, CSV/TSV and EDI XML, against a freshly started demo
 * world; each test builds a temporary folder tree whose first-level subfolders are named after
 * client databases. Results are found by taking each database's rows before the run and keeping,
 * after it, only rows not in that list. Log text is captured from standard output through
 * Host.Log. Every folder made is recorded in dirs and deleted in Dispose, which xUnit calls after
 * each test on its own class instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxmeRa;
using Soneta.Core;
using Soneta.CRM;
using Soneta.SrodkiTrwale;
using Xunit;

public class ImportTests : IDisposable
{
    /// <summary>
    /// The captions are what ActionHost.Find looks actions up by.
    /// </summary>
    const string Csv = "Importuj zbiorczo/Dane z plików csv", Edi = "Importuj zbiorczo/Pliki XML (EDI)";
    /// <summary>
    /// Bledy is the result text the actions return when any database or line failed, so tests
    /// compare it with the value Host.Run returns.
    /// </summary>
    const string Bledy = "Podczas wykonywania operacji wystąpiły błędy, szczegóły w logu";
    readonly List<string> dirs = new();

    /// <summary>A new folder under the temporary folder with the files given as pairs: path, text.</summary>
    string Folder(params string[] files)
    {
        var dir = Directory.CreateTempSubdirectory("import").FullName;
        dirs.Add(dir);
        // Arguments come as path, text pairs, so an odd count would read past the end at files[i +
        // 1]; for example ("Klient1/a.csv", "Kod\nK") makes one file in subfolder Klient1.
        for (int i = 0; i < files.Length; i += 2)
        {
            // Creating the file's directory first is what puts a file inside a database's
            // subfolder; without it WriteAllText would fail on a missing folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, files[i])));
            File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
        }
        return dir;
    }

    public void Dispose() => dirs.ForEach(d => Directory.Delete(d, true));

    /// <summary>
    /// Goes through Host.Run, which asserts the action is visible before invoking it; the callback
    /// sets all four params in one tuple assignment, and a null okres leaves the period symbol
    /// unset.
    /// </summary>
    static object RunCsv(DemoWorld world, string dir, RodzajDanychImportuExcel rodzaj, string maska = "*", string okres = null) =>
        Host.Run(world, Csv, p =>
        {
            var prms = (ImportujZbiorczoPlikiExcelWorkerParams)p;
            (prms.Folder, prms.RodzajDanych, prms.MaskaPlikow, prms.SymbolOkresu) = (dir, rodzaj, maska, okres);
        });


    [Fact]
    public void Csv_AddsRowsWithValuesAndReferences_LogsBadLineAndMissingFolder()
    {
        var world = Host.Start();
        world.Add(world.Klient1, new Kontrahent { Kod = "DOST", Nazwa = "Hurtownia Zboże" });
        var old = world.Klient1.Rows.ToList();
        var dir = Folder("Klient1/dok.csv", "NumerDokumentu;DataDokumentu;Podmiot;Wartosc\r\nFZ/1;2026-03-15;DOST;1234,50\r\nFZ/2;2026-03-16;BRAK;5\r\nFZ/3;2026-03-17;Hurtownia Zboże;10\r\n");

        // Only Klient1 has a subfolder, so Klient2 fails with the missing folder message while
        // Klient1 still imports its good lines.
        var log = Host.Log(() => Assert.Equal(Bledy, RunCsv(world, dir, RodzajDanychImportuExcel.DokumentyEwidencji)));

        var dok = world.Klient1.Rows.Except(old).OfType<DokEwidencji>().ToList();
        Assert.Equal(new[] { "FZ/1", "FZ/3" }, dok.Select(d => d.NumerDokumentu));
        // The text 1234,50 is read with a comma decimal separator, giving 1234.5m.
        Assert.Equal((new DateTime(2026, 3, 15), 1234.5m, "DOST", "DOST"), (dok[0].DataDokumentu, dok[0].Wartosc, dok[0].Podmiot.Kod, dok[1].Podmiot.Kod));
        Assert.Contains("Wiersz 3: nie znaleziono Kontrahent BRAK", log);
        Assert.Contains("Klient2 zakończony niepowodzeniem.", log);
        Assert.Contains("Nie znaleziono podfoldera", log);
    }

    [Fact]
    public void Edi_AddsRecordPerFile_LogsMalformedFileAndDatabaseWithoutDefinition()
    {
        var world = Host.Start();
        var old = world.Klient1.Rows.Concat(world.Klient2.Rows).ToList();
        // b.xml is cut off after its opening tag, so its parse fails and is logged under the file
        // name; Klient2 has a valid file but no EDI definition, so it gets no rows.
        var dir = Folder("Klient1/a.xml", "<Faktura><Numer>FV/7</Numer></Faktura>", "Klient1/b.xml", "<Faktura>",
            "Klient2/a.xml", "<Faktura><Numer>FV/8</Numer></Faktura>");

        var log = Host.Log(() => Assert.Equal(Bledy, Host.Run(world, Edi, p =>
        {
            var prms = (ImportujZbiorczoXmlEdiWorkerParams)p;
            (prms.DirectoryPath, prms.DefinicjaNagXml) = (dir, world.DefEdi);
        })));

        Assert.Equal("FV/7", Assert.Single(world.Klient1.Rows.Except(old).OfType<DokEwidencji>()).NumerDokumentu);
        Assert.Empty(world.Klient2.Rows.Except(old));
        Assert.Contains("b.xml - ", log);
        Assert.Contains("Nie znaleziono definicji EDI", log);
    }

    [Theory]
    [InlineData("k*", "K2 k1 k55")]
    [InlineData("K?", "K2 k1")]
    [InlineData("*4", "xk4")]
    public void Csv_FileMask_WildcardsIgnoreCase_OnlyCsvAndTsv(string maska, string kody)
    {
        var world = Host.Start();
        var old = world.Klient1.Rows.ToList();
        var files = new[] { "k1.csv", "K2.tsv", "k3.txt", "xk4.csv", "k55.csv" };
        // Each file in Klient1 holds the header Kod and its own base name as the only row, so the
        // imported codes show exactly which files were read.
        RunCsv(world, Folder(files.SelectMany(f => new[] { "Klient1/" + f, "Kod\n" + Path.GetFileNameWithoutExtension(f) }).ToArray()),
            RodzajDanychImportuExcel.Kontrahenci, maska);
        // For "k*" the files k1.csv, K2.tsv and k55.csv match regardless of case while k3.txt is
        // skipped by its extension; ordinal ordering puts the uppercase K2 first.
        Assert.Equal(kody, string.Join(" ", world.Klient1.Rows.Except(old).OfType<Kontrahent>().Select(k => k.Kod).Order(StringComparer.Ordinal)));
    }

    [Fact]
    public void Csv_PeriodFromSymbol_OrThePreviousOneWhenEmptyOrUnknown()
    {
        int rok = DateTime.Today.Year;
        // null, a blank symbol and the unknown 1999 all fall back to last year, while a symbol two
        // years back that exists is used as given; each case starts its own world.
        foreach (var (symbol, okres) in new (string, int)[] { (null, rok - 1), (" ", rok - 1), ("1999", rok - 1), ((rok - 2).ToString(), rok - 2) })
        {
            var world = Host.Start();
            RunCsv(world, Folder("Klient1/st.csv", "Nazwa\nKoparka"), RodzajDanychImportuExcel.SrodkiTrwale, okres: symbol);
            Assert.Equal(okres.ToString(), world.Klient1.Rows.OfType<SrodekTrwaly>().Single().Okres.Symbol);
        }
    }

    [Theory]
    [InlineData(Csv)]
    [InlineData(Edi)]
    public void EmptyRootFolder_Refused(string caption)
    {
        var world = Host.Start();
        // Klient1.csv is a file directly in the root, so the root has no subfolders and both
        // actions throw before importing anything.
        var dir = Folder("Klient1.csv", "Kod\nK");
        var e = Assert.Throws<Exception>(() => Host.Run(world, caption, p =>
        {
            // The params type depends on the action under test, so the pattern match picks which
            // folder property to set.
            if (p is ImportujZbiorczoPlikiExcelWorkerParams csv) csv.Folder = dir;
            else ((ImportujZbiorczoXmlEdiWorkerParams)p).DirectoryPath = dir;
        }));
        Assert.Equal("Brak podfolderów w zadanym folderze", e.Message);
    }
}
