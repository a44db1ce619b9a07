using System.Linq;
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Services
{
    /// <inheritdoc cref = "IPaymentsService" />
    public class PaymentsService : IPaymentsService
    {
        private readonly IOperationService _operationService;
        private readonly BaseConfigurationService<DejavooConfig> _configurationService;

        public PaymentsService(IOperationService operationService, BaseConfigurationService<DejavooConfig> configurationService)
        {
            _operationService = operationService;
            _configurationService = configurationService;
        }

        /// <summary>
        /// The host's payment type named in the settings, or null when there is none.
        /// </summary>
        public IPaymentType GetTipsType() => FindPaymentType(_configurationService.Get().TipPaymentTypeName);

        public IPaymentType GetFeeType() => FindPaymentType(_configurationService.Get().FeePaymentTypeName);

        public IPaymentType GetCardType() => FindPaymentType(_configurationService.Get().CardPaymentTypeName);

        /// <summary>
        /// Reads the JSON that Pay, RemotePay and UpdateDonation store on a payment or donation.
        /// </summary>
        public DejavooPayData? GetPayData(IPaymentItem payment)
        {
            var json = payment.AdditionalData switch
            {
                ExternalPaymentItemAdditionalData external => external.CustomData,
                CardPaymentItemAdditionalData card => card.CardNumber,
                _ => null
            };

            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // A card number that is not ours is not terminal data.
            try
            {
                return json.GetObjectFromJson<DejavooPayData>();
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private IPaymentType FindPaymentType(string name)
        {
            return _operationService.GetPaymentTypes().FirstOrDefault(item => item.Name == name);
        }
    }
}
