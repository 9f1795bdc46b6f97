/*
 * Base for workers that keep a log and an error flag. Reset must run first to create the log and
 * clear the flag. Error writes entries and sets the flag, and PrepareMessage picks the summary
 * text from that flag.
 */
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Business.Licence;
using Soneta.Routing;
using Soneta.Tools;

namespace IxmeRa
{
    public abstract class BaseWorker
    {
        // konteksty
        [Context]
        public Context Context { get; set; }

        protected Log _log;
        protected bool _hasErrors;


        /// <summary>
        /// If objectName is null, only the detail line is written, with no header line.
        /// </summary>
        protected virtual void Error(string objectName, string text)
        {
            if (objectName != null)
            {
                _log.WriteLine("Przetwarzanie " + objectName + " zakończone niepowodzeniem.");
            }
            _log.WriteLine(" - " + text);
            _hasErrors = true;
        }

        protected void Reset(string logName)
        {
            _log = new Log(logName, true);
            _hasErrors = false;
        }

        protected string PrepareMessage()
        {
            if (!_hasErrors)
                return "Operacja zakończyła się bez błędów";
            else
                return "Podczas wykonywania operacji wystąpiły błędy, szczegóły w logu";
        }
    }
}
