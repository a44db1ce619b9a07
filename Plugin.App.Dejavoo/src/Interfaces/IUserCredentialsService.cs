using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Credentials for changing an order.
    /// </summary>
    public interface IUserCredentialsService
    {
        /// <summary>
        /// The view manager is null where no cashier is at hand.
        /// </summary>
        ICredentials GetUserCredentials(IViewManager? viewManager, IOrder order);
    }
}
