// Stand-in for the host program that loads the plug-in, which cannot run here: an in-memory host
// with orders, payment types and donation types, that keeps what was printed and the notification
// messages. It holds what the plug-in's classes call and what the example does as the host.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace Stubs.Host
{
    public sealed class PaymentType : IPaymentType
    {
        public PaymentType(string name, PaymentTypeKind kind)
        {
            Name = name;
            Kind = kind;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public string Name { get; }

        public PaymentTypeKind Kind { get; }
    }

    public sealed class DonationType : IDonationType
    {
        public DonationType(params IPaymentType[] paymentTypes)
        {
            PaymentTypes = paymentTypes;
        }

        public IReadOnlyList<IPaymentType> PaymentTypes { get; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();

        public decimal Sum { get; set; }

        public IPaymentType Type { get; set; }

        public PaymentAdditionalData AdditionalData { get; set; }
    }

    public sealed class Order : IDeliveryOrder
    {
        internal readonly List<IPaymentItem> PaymentList = new();
        internal readonly List<IPaymentItem> DonationList = new();

        public Guid Id { get; } = Guid.NewGuid();

        public int Number { get; set; }

        public decimal ResultSum { get; set; }

        public OrderStatus Status { get; set; }

        public bool IsDelivery { get; set; }

        public IReadOnlyList<IPaymentItem> Payments
        {
            get { lock (PaymentList) return PaymentList.ToArray(); }
        }

        public IReadOnlyList<IPaymentItem> Donations
        {
            get { lock (DonationList) return DonationList.ToArray(); }
        }
    }

    public sealed class PaymentDataContext : IPaymentDataContext
    {
        private string _customData;

        public PaymentDataContext(string customData = null)
        {
            _customData = customData;
        }

        public void SetCustomData(string data) => _customData = data;

        public string GetCustomData() => _customData;
    }

    public sealed class InMemoryHost : IOperationService
    {
        private readonly ConcurrentDictionary<Guid, Order> _orders = new();
        private int _lastNumber;

        public InMemoryHost()
        {
            PaymentTypes = new[] { Card, Tip, Fee, new PaymentType("Cash", PaymentTypeKind.Cash) };
            DonationTypes = new[] { new DonationType(Tip, Fee) };
        }

        public PaymentType Card { get; } = new("Dejavoo", PaymentTypeKind.Card);

        public PaymentType Tip { get; } = new("Dejavoo tip", PaymentTypeKind.Custom);

        public PaymentType Fee { get; } = new("Dejavoo fee", PaymentTypeKind.Card);

        public IReadOnlyList<IPaymentType> PaymentTypes { get; }

        public IReadOnlyList<IDonationType> DonationTypes { get; }

        public ICredentials Credentials { get; } = new HostCredentials();

        public ConcurrentQueue<string> Printed { get; } = new();

        public ConcurrentQueue<string> Notifications { get; } = new();

        /// <summary>
        /// When set, the next AddDonation throws it, as the host does when the order was changed elsewhere.
        /// </summary>
        public Exception NextDonationError { get; set; }

        public Order OpenOrder(decimal sum, bool isDelivery = false)
        {
            var order = new Order { Number = System.Threading.Interlocked.Increment(ref _lastNumber), ResultSum = sum, IsDelivery = isDelivery };
            _orders[order.Id] = order;
            return order;
        }

        /// <summary>
        /// The cashier adds a card payment to the order.
        /// </summary>
        public PaymentItem AddPayment(Order order, decimal sum)
        {
            var payment = new PaymentItem { Sum = sum, Type = Card };
            lock (order.PaymentList) order.PaymentList.Add(payment);
            return payment;
        }

        /// <summary>
        /// Runs the plug-in's payment and, once it returns, keeps its custom data on the payment.
        /// </summary>
        public void Pay(PaymentItem payment, Action<IPaymentDataContext> pay)
        {
            var context = new PaymentDataContext();
            pay(context);
            payment.AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = context.GetCustomData() };
        }

        /// <summary>
        /// Runs the plug-in's cancel with the payment's data context and, once it returns, removes the payment.
        /// </summary>
        public void Cancel(Order order, PaymentItem payment, Action<IPaymentDataContext> cancel)
        {
            cancel(new PaymentDataContext((payment.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData));
            lock (order.PaymentList) order.PaymentList.Remove(payment);
        }

        public IEnumerable<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted)
        {
            return _orders.Values.Where(item => item.IsDelivery).ToArray();
        }

        public IDeliveryOrder GetDeliveryOrderById(Guid id)
        {
            var order = Find(id);
            return order.IsDelivery ? order : throw new EntityNotFoundException($"Delivery order {id} was not found.");
        }

        public IOrder GetOrderById(Guid id) => Find(id);

        public IOrder TryGetOrderById(Guid id) => _orders.TryGetValue(id, out var order) ? order : null;

        public IPaymentItem AddPreliminaryPaymentItem(decimal sum, PaymentAdditionalData additionalData, IPaymentType paymentType, IDeliveryOrder order, ICredentials credentials)
        {
            var payment = new PaymentItem { Sum = sum, Type = paymentType, AdditionalData = additionalData };
            var found = Find(order.Id);
            lock (found.PaymentList) found.PaymentList.Add(payment);
            return payment;
        }

        /// <summary>
        /// Every donation type is returned here whatever the order, since the order argument is
        /// ignored; the host returns only the types that are compatible with the order it is given.
        /// </summary>
        public IEnumerable<IDonationType> GetDonationTypesCompatibleWith(IOrder order) => DonationTypes;

        public IPaymentItem AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, PaymentAdditionalData additionalData, bool isProcessed, decimal sum)
        {
            if (!donationType.PaymentTypes.Contains(paymentType))
            {
                throw new InvalidOperationException($"Donation type does not take {paymentType.Name}.");
            }

            if (NextDonationError is { } error)
            {
                NextDonationError = null;
                throw error;
            }

            var donation = new PaymentItem { Sum = sum, Type = paymentType, AdditionalData = additionalData };
            var found = Find(order.Id);
            lock (found.DonationList) found.DonationList.Add(donation);
            return donation;
        }

        public void DeleteDonation(ICredentials credentials, IOrder order, IPaymentItem donation)
        {
            var found = Find(order.Id);
            lock (found.DonationList)
            {
                if (found.DonationList.RemoveAll(item => item.Id == donation.Id) == 0)
                {
                    throw new EntityNotFoundException($"Donation {donation.Id} was not found.");
                }
            }
        }

        public void AddNotificationMessage(string message) => Notifications.Enqueue(message);

        public IEnumerable<IPaymentType> GetPaymentTypes() => PaymentTypes;

        /// <summary>
        /// Printing only queues the text in Printed here, where the tests can read it back; nothing
        /// goes to a receipt printer as it does in the host.
        /// </summary>
        public void PrintText(string text) => Printed.Enqueue(text);

        private Order Find(Guid id)
        {
            return _orders.TryGetValue(id, out var order) ? order : throw new EntityNotFoundException($"Order {id} was not found.");
        }

        private sealed class HostCredentials : ICredentials
        {
        }
    }
}
