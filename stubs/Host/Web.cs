// Stand-in for the host ERP's API: contact persons' web-portal accounts and the e-mail sender.
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Security.Cryptography;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.CRM;
using Soneta.Web.Business.App;

namespace Soneta.CRM
{
    public class KontaktyOsoby : Table<KontaktOsoba>
    {
        public KontaktyOsoby(Session s) : base(s) { }
    }

    public class KontaktOsoba : Row
    {
        public string Imie { get; set; }
        public string Nazwisko { get; set; }
        public string Nazwa => (Imie + " " + Nazwisko).Trim();
        public string EMAIL { get; set; }
        public Kontrahent Kontrahent { get; set; }
        public bool AccountExists { get; set; }
        public string AccountName { get; set; }
        public bool LicencjaKBN { get; set; }
        public Operator OperatorEnova { get; set; }
        public WebUser WebUser { get; internal set; }
        public override string ToString() => Nazwa;
    }
}

namespace Soneta.Kadry
{
    public class Pracownik : Row
    {
        public PracownikHistoria Last { get; } = new();
    }

    public class PracownikHistoria
    {
        public KontaktInfo Kontakt { get; } = new();
        public class KontaktInfo { public string EMAIL { get; set; } }
    }
}

namespace Soneta.Web.Business.App
{
    public class WebUser : Row
    {
        public string Name { get; set; }
        public string FirstPassword { get; set; }
        public Row Host { get; set; }
        public CultureInfo GetCultureInfo() => CultureInfo.GetCultureInfo("pl-PL");
        public override string ToString() => Name;
    }

    public static class StaticsWebAuthorizationModule
    {
        public static Soneta.Web.Business.Db.WebAuthorizationModule GetWebAuthorization(Session session) =>
            session.Get<Soneta.Web.Business.Db.WebAuthorizationModule>();
    }
}

namespace Soneta.Web.Business.Db
{
    public class WebAuthorizationModule
    {
        public WebAuthorizationModule(Session session) { Session = session; }
        public Session Session { get; }
        public WebAuthorizationConfig Config => Session.Database.Config<WebAuthorizationConfig>();
    }

    public class WebAuthorizationConfig
    {
        public OgolneWeb Ogólne { get; } = new();
        public class OgolneWeb { public string enovaNetUrl { get; set; } = ""; }
    }
}

namespace Soneta.Web.Business.Workers.CRM
{
    /// <summary>The contact person's web account, kept on the contact's row.</summary>
    public class KontaktWebUserInfoWorker
    {
        public KontaktOsoba KontaktOsoba { get; set; }
        public bool AccountExists { get => KontaktOsoba.AccountExists; set => KontaktOsoba.AccountExists = value; }
        public string AccountName { get => KontaktOsoba.AccountName; set => KontaktOsoba.AccountName = value; }
        public bool LicencjaKBN { get => KontaktOsoba.LicencjaKBN; set => KontaktOsoba.LicencjaKBN = value; }
        public Operator OperatorEnova { get => KontaktOsoba.OperatorEnova; set => KontaktOsoba.OperatorEnova = value; }
        public WebUser WebUser => KontaktOsoba.WebUser;
        public bool IsReadOnlyAccountExists() => string.IsNullOrWhiteSpace(KontaktOsoba.EMAIL) || KontaktOsoba.Kontrahent == null;
        public bool IsReadOnlyLicencjaKBN() => !AccountExists;
    }

    public class KontaktWebUserDataWorker
    {
        public KontaktOsoba KontaktOsoba { get; set; }
        public Session Session { get; set; }

        /// <summary>Adds the contact's web user: the account name (the e-mail by default) and a generated first password.</summary>
        public void AddSlaveWebUser()
        {
            var ko = KontaktOsoba;
            if (ko.WebUser != null) throw new RowException(ko, "Osoba kontaktowa ma już użytkownika pulpitu " + ko.WebUser.Name + ".");
            if (string.IsNullOrEmpty(ko.AccountName)) ko.AccountName = ko.EMAIL.Trim();
            ko.WebUser = Session.AddRow(new WebUser { Name = ko.AccountName, Host = ko,
                FirstPassword = RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10) });
        }
    }
}

namespace Soneta.Core
{
    public class EnovaMail
    {
        public const string MimePng = "image/png";
        readonly MailMessage message = new() { From = new MailAddress("biuro@localhost"), BodyTransferEncoding = TransferEncoding.EightBit };
        AsyncCompletedEventHandler completed;

        public EnovaMail(Session session) { Session = session; }
        public Session Session { get; }

        public static bool TestMail(string address) => MailAddress.TryCreate(address, out var a) && a.Address == address;
        public void IsHtmlMail(bool html) => message.IsBodyHtml = html;
        public void AddTo(string address) => message.To.Add(address);
        public void AddBody(string body) => message.Body = body;
        public void AddSubject(string subject) => message.Subject = subject;
        public void AddSendCompletedHandler(AsyncCompletedEventHandler handler) => completed += handler;

        public Attachment AddAttachment(Stream stream, ContentType type, bool inline)
        {
            var a = new Attachment(stream, type) { ContentId = Guid.NewGuid().ToString("N") };
            a.ContentDisposition.Inline = inline;
            message.Attachments.Add(a);
            return a;
        }

        /// <summary>Sends in the background to the SMTP server (host[:port]) of the session's database; when
        /// sending ends, calls the handler with the error and the message as user state.</summary>
        public void SendMailAsync()
        {
            var server = Session.GetBusiness().Config.Mail.SMTPServer.Split(':');
            var client = new SmtpClient(server[0], server.Length > 1 ? int.Parse(server[1]) : 25);
            client.SendCompleted += (sender, e) => { client.Dispose(); completed?.Invoke(this, e); };
            client.SendAsync(message, message);
        }
    }
}
