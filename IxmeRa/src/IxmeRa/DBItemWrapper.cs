using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Business.Licence;
using System;

namespace IxmeRa
{
 
    /// <summary>
    /// Opens the selected database under the current user's login so that sessions and contexts can
    /// be created there; dispose it to release both holders.
    /// </summary>
    internal class DBItemWrapper : IDisposable
    {
        private readonly LoginHolder _loginHolder;
        private readonly DatabaseHolder _databaseHolder;

        /// <summary>
        /// Konstruktor obiektu wrappera, przyjmuje jako parametr obiekt DBItem, tworzy za pomocą tego obiektu holder do loginu i holder do bazy.
        /// </summary>
        /// <param name="dbi">Obiekt reprezentujący bazę danych</param>
        public DBItemWrapper(DBItem dbi)
        {
            _databaseHolder = dbi.CreateDatabaseHolder();
            // The login holder depends on the database holder, so it has to be created after it;
            // if the login fails, the database holder is released.
            try
            {
                _loginHolder = _databaseHolder.Login(dbi.Session.Login);
            }
            catch
            {
                _databaseHolder.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Tworzy nową sesję bez dostępu do bazy Config.
        /// </summary>
        /// <returns>Nowa sesja otwarta w holderze.</returns>
        public Session CreateSession()
        {
            return _loginHolder.CreateSession(false, false, "Importuj zbiorczo");
        }

        /// <summary>
        /// Tworzy nową sesję zawierającą w sobie dostęp do bazy Config.
        /// </summary>
        /// <returns>Nowa sesja otwarta w holderze zawierająca dostęp do bazy Config.</returns>
        public Session CreateConfigSession()
        {
            return _loginHolder.CreateSession(false, true, "Importuj zbiorczo (config)");
        }

        /// <summary>
        /// Tworzy obiekt reprezentujący kontekst pracy, do którego ustawia sesję, bazę danych, login oraz dostępne dane licencji.
        /// </summary>
        /// <param name="session">Sesja która zostanie umieszczona w kontekście.</param>
        /// <returns>Kontekst pracy zawierający podane w nim obiekty.</returns>
        public Context CreateContext(Session session)
        {
            // Starts from an empty context bound to the given session, so no objects from the
            // caller's context carry over.
            Context context = Context.Empty.Clone(session);

            context.Set(session.Login.Database);
            context.Set(session.Login);
            // The context also receives the licence data available to that login, together with
            // the database and the login.
            context.Set(session.Login.GetLicenceData().Available);

            return context;
        }

        /// <summary>
        /// Zwalnia holder bazy i holder loginu.
        /// </summary>
        public void Dispose()
        {
            _loginHolder.Dispose();
            _databaseHolder.Dispose();
        }
    }
}
