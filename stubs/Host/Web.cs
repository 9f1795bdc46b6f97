// Stand-in for the host ERP's API: contact persons' web-portal accounts and the e-mail sender.
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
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
    public class KontaktWebUserInfoWorker
    {
        public KontaktOsoba KontaktOsoba { get; set; }
        public bool AccountExists { get; set; }
        public string AccountName { get; set; }
        public bool LicencjaKBN { get; set; }
        public Operator OperatorEnova { get; set; }
        public WebUser WebUser => null;
        public bool IsReadOnlyAccountExists() => false;
        public bool IsReadOnlyLicencjaKBN() => false;
    }

    public class KontaktWebUserDataWorker
    {
        public KontaktOsoba KontaktOsoba { get; set; }
        public Session Session { get; set; }
        public void AddSlaveWebUser() { }
    }
}

namespace Soneta.Core
{
    public class EnovaMail
    {
        public const string MimePng = "image/png";
        readonly MailMessage message = new() { From = new MailAddress("enova@localhost") };
        AsyncCompletedEventHandler completed;

        public EnovaMail(Session session) { Session = session; }
        public Session Session { get; }

        public static bool TestMail(string address) => MailAddress.TryCreate(address, out _);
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

        public void SendMailAsync() { }
    }
}
