// Stand-in for the host program's API (Resto.Front.Api), which no registry serves: only the types
// and members the plug-in calls, so that it builds and runs outside the host.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api
{
    public interface IOperationService
    {
        IEnumerable<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);

        IDeliveryOrder GetDeliveryOrderById(Guid id);

        IOrder GetOrderById(Guid id);

        /// <summary>
        /// Null when there is no such order.
        /// </summary>
        IOrder TryGetOrderById(Guid id);

        IPaymentItem AddPreliminaryPaymentItem(decimal sum, PaymentAdditionalData additionalData, IPaymentType paymentType, IDeliveryOrder order, ICredentials credentials);

        IEnumerable<IDonationType> GetDonationTypesCompatibleWith(IOrder order);

        IPaymentItem AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, PaymentAdditionalData additionalData, bool isProcessed, decimal sum);

        void DeleteDonation(ICredentials credentials, IOrder order, IPaymentItem donation);

        void AddNotificationMessage(string message);

        IEnumerable<IPaymentType> GetPaymentTypes();

        /// <summary>
        /// Prints plain text on the receipt printer.
        /// </summary>
        void PrintText(string text);
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed
    }

    public interface IOrder : Common.IEntity
    {
        int Number { get; }

        decimal ResultSum { get; }

        OrderStatus Status { get; }

        IReadOnlyList<IPaymentItem> Payments { get; }

        IReadOnlyList<IPaymentItem> Donations { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        Custom
    }

    public interface IPaymentType : Common.IEntity
    {
        string Name { get; }

        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem : Common.IEntity
    {
        decimal Sum { get; }

        IPaymentType Type { get; }

        PaymentAdditionalData AdditionalData { get; }
    }

    public interface IDonationType
    {
        IReadOnlyList<IPaymentType> PaymentTypes { get; }
    }

    /// <summary>
    /// Data that a plug-in keeps on the payment it takes.
    /// </summary>
    public interface IPaymentDataContext
    {
        void SetCustomData(string data);

        string GetCustomData();
    }

    public abstract class PaymentAdditionalData
    {
    }

    public class ExternalPaymentItemAdditionalData : PaymentAdditionalData
    {
        public string CustomData { get; set; }
    }

    public class CardPaymentItemAdditionalData : PaymentAdditionalData
    {
        public string CardNumber { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>
    /// The plug-in names this namespace; nothing of it is called.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
