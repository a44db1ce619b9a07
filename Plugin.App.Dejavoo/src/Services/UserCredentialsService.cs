/*
 * Returns the one ICredentials instance it was built with, for every order and view manager;
 * DejavooPlugin registers the host's credentials as that instance.
 */
using Plugin.App.Interfaces;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Plugin.App.Services
{
    /// <summary>
    /// Gives the credentials the host handed the plug-in.
    /// </summary>
    public class UserCredentialsService : IUserCredentialsService
    {
        private readonly ICredentials _credentials;

        public UserCredentialsService(ICredentials credentials)
        {
            _credentials = credentials;
        }

        /// <summary>
        /// Neither argument is read, so a null view manager changes nothing.
        /// </summary>
        public ICredentials GetUserCredentials(IViewManager? viewManager, IOrder order)
        {
            return _credentials;
        }
    }
}
