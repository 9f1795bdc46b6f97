/*
 * Action added to the KontaktyOsoby list that emails each selected contact person with a web
 * account a localized HTML message containing the account name and first-login password. Wyslij
 * opens a new session, reads the web address used in the message link, stops with one error if no
 * SMTP server is configured, and otherwise passes each contact that has an account to WyslijEmail.
 * WyslijEmail picks the address from the account's host, checks it, builds the HTML body, embeds
 * the program logo as an attachment, and blocks until the asynchronous send has finished. Errors
 * for single contacts are recorded and the loop goes on, and PrepareMessage turns everything
 * recorded into the returned result.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Reflection;
using System.Threading;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.CRM;
using Soneta.Web.Business.App;
using Soneta.Web.Business.Db;
using Soneta.Core;
using Soneta.Web.Business.Workers.CRM;
using Soneta.Tools;

[assembly: Worker(typeof(IxmeRa.WyslijMailOperatoraPulpituOBVEZAWorker), typeof(KontaktyOsoby))]

namespace IxmeRa
{
    public class WyslijMailOperatoraPulpituOBVEZAWorker : BaseWorker
    {
        private const String WORKER_NAME = "Wyślij hasło operatora pulpitu";
        /// <summary>
        /// Set in Wyslij before any mail is built and read in WyslijEmail; an empty value drops the
        /// link from the header.
        /// </summary>
        private string _enovaNetUrl;

        /// <summary>
        /// Contact persons selected in the list; Wyslij reads each one again in its own session
        /// before use.
        /// </summary>
        [Context]
        public KontaktOsoba[] KontaktOsoby { get; set; }

        public static bool IsVisibleWyslij()
        {
            return DBItems.IsPracaNaWieluBazach();
        }

        [Action(WORKER_NAME, Mode = ActionMode.SingleSession | ActionMode.ReadOnlySession)]
        public object Wyslij()
        {
            this.Reset(WORKER_NAME);

            using (Session nSession = Context.Session.Login.CreateSession(true, false, WORKER_NAME))
            {
                BusinessModule nModule = StaticsBusinessModule.GetBusiness(nSession);
                WebAuthorizationModule webAuthorizationModule = StaticsWebAuthorizationModule.GetWebAuthorization(nSession);
                // Backslashes are replaced with forward slashes because this value is placed in
                // the href of the link in the message header.
                this._enovaNetUrl = webAuthorizationModule.Config.Ogólne.enovaNetUrl.Replace("\\", "/");

                // Without an SMTP server one error is recorded and no contact is processed.
                if (string.IsNullOrEmpty(nModule.Config.Mail.SMTPServer))
                {
                    Error(null, CoreTools.Translate("Nie określono parametrów serwera SMTP."));
                }
                else
                {
                    // Each selected contact is fetched again through nSession.Get, so the web
                    // account data is read in the session opened above.
                    foreach (var kontaktOsoba in KontaktOsoby.Select(ko => nSession.Get(ko)))
                    {
                        try
                        {
                            var kontaktWebUserInfoWorker = new KontaktWebUserInfoWorker() { KontaktOsoba = kontaktOsoba };
                            // Contacts without an account or without a WebUser are skipped and no
                            // error is recorded for them.
                            if (kontaktWebUserInfoWorker.AccountExists && kontaktWebUserInfoWorker.WebUser != null)
                            {
                                this.WyslijEmail(kontaktWebUserInfoWorker.WebUser);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error is keyed by the contact's Nazwa and the loop moves on to
                            // the next contact.
                            Error(kontaktOsoba.Nazwa, ex.Message);
                        }
                    }
                }
            }

            return PrepareMessage();
        }

        private void WyslijEmail(WebUser webUser)
        {
            string mail = "";
            // For an employee host the address comes from the Last record's contact data; each
            // step is null-conditional.
            if (webUser.Host is Soneta.Kadry.Pracownik pracownik)
            {
                mail = pracownik.Last?.Kontakt?.EMAIL?.Trim();
            }

            // A contact person host takes the address from EMAIL. If the host is neither type,
            // mail keeps its initial value and goes to TestMail.
            if (webUser.Host is KontaktOsoba kontakt)
            {
                mail = kontakt.EMAIL.Trim();
            }

            // ok, mamy adresy e-mail i hasła użytkowników
            if (!EnovaMail.TestMail(mail))
            {
                // The error is keyed by the host's ToString and the method returns before any mail
                // object is created.
                Error(webUser.Host.ToString(), CoreTools.Translate("Niepoprawny adres e-mail operatora pulpitu."));
                return;
            }

            // Every text except the application name is translated into this culture; the name
            // goes through TranslateIgnore and stays as written.
            var culture = webUser.GetCultureInfo();

            string zalozonoKonto = CoreTools.Translate("Założono konto dostępu w aplikacji", null, culture);
            string nazwaAplikacji = CoreTools.TranslateIgnore("enova365");
            string nazwaKonta = CoreTools.Translate("Nazwa konta", null, culture);
            string hasloPierwszegoLogowania = CoreTools.Translate("Hasło pierwszego logowania", null, culture);
            string uwaga = CoreTools.Translate("UWAGA", null, culture);
            string hasloWygasa = CoreTools.Translate("Założone hasło wygasa po pierwszym logowaniu. Po zalogowaniu do aplikacji proszę zmienić hasło", null, culture);
            string temat = CoreTools.Translate("Potwierdzenie założenia konta użytkownika w aplikacji enova365.", null, culture);

            var body = "<html>" +
              "<body style='margin:5px;font-size: 9pt;'>"+
              "\t<table cellpadding='5' cellspacing='0' style='background-color: #f2f2f2;border: 1px solid #f6f6f6; border-bottom: 1px solid #D3D3D3; border-right: 1px solid #D3D3D3;color:#006600;' ><tbody>"+
              "\t<tr>";
            // '@@IMAGE@@' is a placeholder that DodajLogoProgramu later replaces with a reference
            // to the attached logo.
            body += "\t<td style='vertical-align:middle;text-align:center;width:30px;'><img src='@@IMAGE@@' width='28' height='28' alt='' align='middle' style='border-width:0px;'/></td>";

            if (string.IsNullOrEmpty(_enovaNetUrl))
            {
                body += "\t<td style='font-family: Tahoma, Arial;vertical-align:middle;text-align:left;padding-left:5px;font-size:11pt;'>" + zalozonoKonto + " <b><i>" + nazwaAplikacji + "</i></b></td>";
            }
            else
            {
                body += "\t<td style='font-family: Tahoma, Arial;vertical-align:middle;text-align:left;padding-left:5px;font-size:11pt;'>" + zalozonoKonto + " <i><a style='text-decoration:none;font-weight:bold;color:#006600;' href='" + _enovaNetUrl.Trim() + "' target='_blank'>»" + nazwaAplikacji + "</a></i></td>";
            }


            // The account name and first-login password are put into the HTML as they are.
            body += "\t</tr>"+
              "\t<tr>"+
              "\t\t<td colspan='2' style='vertical-align:top;text-align:left;padding:5px;padding-top:15px;padding-bottom:15px;'>"+
              "\t\t\t<table cellpadding='0' cellspacing='0' style='color:#006600;font-size: 9pt;' ><tbody>"+
              "\t\t\t<tr>"+
              "\t\t\t\t<td style='font-family: Tahoma, Arial;width:180px;'>" + nazwaKonta + ":</td>"+
              "\t\t\t\t<td style='font-family: Tahoma, Arial;width:250px;font-weight:bold;'>" + webUser.Name + "</td>"+
              "\t\t\t</tr>"+
              "\t\t\t<tr>"+
              "\t\t\t\t<td style='font-family: Tahoma, Arial;width:180px;'>" + hasloPierwszegoLogowania + ":</td>" +
              "\t\t\t\t<td style='font-family: Tahoma, Arial;width:250px;font-weight:bold;'>" + webUser.FirstPassword + "</td>"+
              "\t\t\t</tr>"+
              "\t\t\t</tbody></table>"+
              "\t\t</td>"+
              "\t</tr>"+
              "\t<tr>"+
              "\t\t<td colspan='2' style='padding-left:5px;color:#ff0000;font-family: Tahoma, Arial;'>"+
              "\t\t\t<span style='font-size:9pt;font-weight:bold;'><i>" + uwaga + "</i><br /></span>"+
              "\t\t\t<span style='font-size:7pt;'>" + hasloWygasa + ".</span>"+
              "\t\t</td>"+
              "\t</tr>"+
              "\t</tbody></table></body></html>";


            // wysyłamy
            var email = new EnovaMail(webUser.Session);
            // HTML mode is set on the mail before the body is added.
            email.IsHtmlMail(true);
            // Must run on this mail object, because the logo is added to it as an attachment and
            // the placeholder is replaced with that attachment's ContentId.
            body = DodajLogoProgramu(body, email);
            email.AddTo(mail);
            email.AddBody(body);
            email.AddSubject(temat);
            // The handler runs when sending ends; a send error is logged with the recipients taken
            // from UserState.
            using var wyslano = new ManualResetEventSlim();
            email.AddSendCompletedHandler(delegate (object sender, AsyncCompletedEventArgs e)
            {
                // przetwarzanie wyników wysyłania poczty
                if (e.Error != null)
                {
                    // UserState is read as the sent MailMessage, and its To list names the
                    // recipients in the error text.
                    MailMessage msg = e.UserState as MailMessage;
                    string errorMsg = CoreTools.TranslateFormat("Mail do [{0}] nie został wysłany\n\n", msg.To);

                    errorMsg += e.Error.ToString();

                    Error(null, errorMsg);
                }
                // Set is called after both success and failure, so the Wait below returns in
                // either case.
                wyslano.Set();
            });
            // Sending is asynchronous, so an SMTP failure is not caught by the try in Wyslij and
            // only shows up through the handler; its end is awaited, so the error is in the result.
            email.SendMailAsync();
            // Wait has no timeout, so this call only returns after the handler has called Set.
            wyslano.Wait();
        }

        private static string DodajLogoProgramu(String body, EnovaMail email)
        {
            // The logo is read from resources in the assembly that contains WebUser, not from this
            // assembly.
            Stream stream = Assembly.GetAssembly(typeof(Soneta.Web.Business.App.WebUser)).GetManifestResourceStream("Soneta.Web.Business.Resources.enova.png");
            ContentType type = new ContentType(EnovaMail.MimePng);
            Attachment attachment = email.AddAttachment(stream, type, true);
            // Example: if the attachment's ContentId were "abc", the img src would become
            // "cid:abc", which links the image to the attachment.
            return body.Replace("@@IMAGE@@", "cid:" + attachment.ContentId);
        }
    }
}
