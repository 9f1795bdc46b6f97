/*
 * Registers PracaNaWieluBazachService as the IPracaNaWieluBazachService implementation through the
 * assembly-level Service attribute.
 */
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;

[assembly: Service(typeof(IPracaNaWieluBazachService), typeof(Soneta.PracaNaWieluBazach.PracaNaWieluBazachService))]

namespace Soneta.PracaNaWieluBazach
{
    public class PracaNaWieluBazachService : IPracaNaWieluBazachService
    {
        #region Implementation of IPracaNaWieluBazachService

        /// <summary>
        /// Returns true for every login, null included, because the argument is never read.
        /// </summary>
        public bool CanService(Login login) => true;

        #endregion
    }
}
