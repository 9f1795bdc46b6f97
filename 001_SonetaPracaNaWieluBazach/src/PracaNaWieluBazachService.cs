using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;

namespace Soneta.PracaNaWieluBazach
{
    public class PracaNaWieluBazachService : IPracaNaWieluBazachService
    {
        #region Implementation of IPracaNaWieluBazachService

        /// <summary>
        /// Ignores the login and always reports availability, so every login is served.
        /// </summary>
        public bool CanService(Login login) => true;

        #endregion
    }
}
