/*
 * Tests for two actions, each selected by its caption and run through Host against a world from
 * Host.Start, checking the returned result, the captured log and the people's accounts. The send
 * test points SMTP at a minimal loopback server it runs itself and keeps each message body it
 * receives. The other tests cover skipped people and failures with no server or an unreachable
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Soneta.Business;
using Soneta.Web.Business.App;
using Xunit;

public class WebTests
{
    /// <summary>
    /// The captions pick which action Host.Run executes.
    /// </summary>
    const string Utworz = "Utwórz operatora Pulpitu klienta BR", Wyslij = "Wyślij hasło operatora pulpitu";

    /// <summary>Runs the action and returns its log (standard output).</summary>
    static string Run(DemoWorld world, string caption, out object result)
    {
        // A lambda cannot assign an out parameter, so the result passes through this local and is
        // copied to the out parameter after Host.Log returns.
        object wynik = null;
        var log = Host.Log(() => wynik = Host.Run(world, caption));
        result = wynik;
        return log;
    }

    static void Smtp(DemoWorld world, string server) =>
        world.Biuro.Config<BusinessModule.BusinessConfig>().Mail.SMTPServer = server;

    [Fact]
    public void Utworz_ZakladaKontaZLoginemZCechy()
    {
        var world = Host.Start();
        Run(world, Utworz, out _);
        var k = world.Kowalski;
        Assert.True(k.AccountExists && k.LicencjaKBN);
        Assert.Equal("pulpitKlientaBR", k.OperatorEnova.Name);
        Assert.Equal(("jkowalski", k), (k.WebUser.Name, k.WebUser.Host));
        Assert.NotEmpty(k.WebUser.FirstPassword);
        Assert.Equal("tomasz.wojcik@tryb.example", world.Wojcik.WebUser.Name);
    }

    [Fact]
    public async Task Wyslij_WysylaHasloDoOsobZKontem()
    {
        var world = Host.Start();
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Smtp(world, "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        var mails = new List<string>();
        var sink = Task.Run(() =>
        {
            try
            {
                // Accepts connections until listener.Stop makes AcceptTcpClient throw; that
                // exception ends the task through the empty catch.
                while (true)
                {
                    using var c = listener.AcceptTcpClient();
                    // A stalled client makes ReadLine throw after five seconds instead of blocking
                    // the task.
                    c.ReceiveTimeout = 5000;
                    var r = new StreamReader(c.GetStream());
                    // SMTP replies end in CRLF, and AutoFlush sends each reply at once so the
                    // client is not left waiting.
                    var w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    w.WriteLine("220 test");
                    for (string line; (line = r.ReadLine()) != null && !line.StartsWith("QUIT");)
                    {
                        if (line.StartsWith("DATA"))
                        {
                            w.WriteLine("354 dalej");
                            var mail = new StringBuilder();
                            // Collects body lines until a line holding only "." ends the message,
                            // or until the stream closes.
                            for (string d; (d = r.ReadLine()) is not (null or ".");) mail.AppendLine(d);
                            mails.Add(mail.ToString());
                        }
                        // Every other command gets 250, and so does the finished DATA body.
                        w.WriteLine("250 ok");
                    }
                    w.WriteLine("221 koniec");
                }
            }
            catch (Exception) { } // the listener is stopped
        });

        var log = Run(world, Wyslij, out _);
        // The listener is stopped only after the action returns, so every mail is already received
        // and the loop can end.
        listener.Stop();
        await sink.WaitAsync(TimeSpan.FromSeconds(10));
        // Only Nowak's mail arrives; Wiśniewski fails on an invalid address, as the log checks
        // below show.
        var m = Assert.Single(mails);
        Assert.Contains("To: anna.nowak@klos.example", m);
        Assert.Contains("text/html", m);
        Assert.Contains(">anowak<", m);
        Assert.Contains(">" + world.Nowak.WebUser.FirstPassword + "<", m);
        // Takes the id after the first "cid:" up to the next single quote and requires a part with
        // that Content-ID, e.g. "cid:x1'" needs "Content-ID: <x1>".
        Assert.Contains("Content-ID: <" + m.Split("cid:")[1].Split('\'')[0] + ">", m);
        Assert.Contains("Przetwarzanie Piotr Wiśniewski zakończone niepowodzeniem.", log);
        Assert.Contains("Niepoprawny adres e-mail", log);
    }

    [Fact]
    public void Utworz_PomijaOsobeZPolemNieedytowalnym()
    {
        var world = Host.Start();
        var log = Run(world, Utworz, out _);
        var lines = log.Split('\n');
        var i = Array.FindIndex(lines, l => l.Contains("Przetwarzanie Marek Lis zakończone niepowodzeniem."));
        // The reason for a failure is logged on the line after the failure message.
        Assert.Contains("Pole \"Konto założone\" nieedytowalne", lines[i + 1]);
        Assert.False(world.Lis.AccountExists);
        Assert.Null(world.Lis.WebUser);
        // Kowalski still gets a web user, so one person's failure does not stop the rest.
        Assert.NotNull(world.Kowalski.WebUser);
    }

    [Fact]
    public void Wyslij_BezKontaBezSerweraIBladWysylki()
    {
        var world = Host.Start();
        var log = Run(world, Wyslij, out var result);
        Assert.Contains("Nie określono parametrów serwera SMTP.", log);
        Assert.Contains("błędy", (string)result);

        // a closed port: a sent mail would fail, so no error means nothing was sent
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        Smtp(world, "127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port);
        closed.Stop();
        // With no accounts there is no one to mail, so the action succeeds without connecting.
        world.Nowak.AccountExists = world.Wisniewski.AccountExists = false;
        log = Run(world, Wyslij, out result);
        Assert.Equal("Operacja zakończyła się bez błędów", result);

        // Restoring Nowak's account forces a send to the closed port, which fails with an
        // SmtpException.
        world.Nowak.AccountExists = true;
        log = Run(world, Wyslij, out result);
        Assert.Contains("Mail do [anna.nowak@klos.example] nie został wysłany", log);
        Assert.Contains("SmtpException", log);
        Assert.Contains("błędy", (string)result);
    }
}
