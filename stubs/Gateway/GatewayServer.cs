// Stand-in for the payment gateway and the card terminals it commands, which cannot be had here:
// a small HTTP server written from the routes that PaymentClient and CommonClient call. It records
// each transaction under its TPN and reference id and answers from what was sent and recorded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Clients.Dejavoo.Models;
using Newtonsoft.Json;

namespace Stubs.Gateway
{
    /// <summary>
    /// What the cardholder does at the terminal for the next transaction.
    /// </summary>
    public enum TerminalAnswer
    {
        Approve,
        Cancel,
        Decline,
        PartialApproval,
        Busy,
        /// <summary>
        /// The transaction is approved, but the connection closes before its answer is sent.
        /// </summary>
        NoAnswer
    }

    public sealed class GatewayServer : IDisposable
    {
        /// <summary>
        /// The card the cardholder presents at the terminal.
        /// </summary>
        private const string CardNumber = "4111111111111111";

        private const string ReturnType = "Return";

        private readonly HttpListener _listener = new();
        private readonly decimal _feePercent;
        private readonly Dictionary<string, List<ResponseData>> _transactions = new();
        private readonly Dictionary<string, int> _batches = new();
        private TerminalAnswer _nextAnswer;
        private string _nextDetailedMessage;

        /// <param name="url">Loopback prefix to listen on, such as http://127.0.0.1:8400/.</param>
        /// <param name="feePercent">Surcharge the terminal adds, in percent of the amount.</param>
        public GatewayServer(string url, decimal feePercent = 3)
        {
            _feePercent = feePercent;
            _listener.Prefixes.Add(url);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sets what the cardholder does for the next sale, auth or return; later ones are approved.
        /// </summary>
        public void SetNextAnswer(TerminalAnswer answer, string detailedMessage = null)
        {
            lock (_transactions)
            {
                _nextAnswer = answer;
                _nextDetailedMessage = detailedMessage;
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var json = new StreamReader(context.Request.InputStream).ReadToEnd();
            object answer;
            try
            {
                lock (_transactions)
                {
                    answer = Answer(context.Request.Url.AbsolutePath.Trim('/'), json, context.Request.QueryString);
                }
            }
            catch (Exception exception)
            {
                context.Response.StatusCode = 400;
                answer = exception.Message;
            }

            if (answer is null)
            {
                context.Response.Abort();
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object Answer(string route, string json, System.Collections.Specialized.NameValueCollection query)
        {
            switch (route)
            {
                case "v2/Payment/Sale":
                case "v2/Payment/Auth":
                    return Charge(JsonConvert.DeserializeObject<DejavooBody>(json), false);
                case "v2/Payment/Return":
                    return Charge(JsonConvert.DeserializeObject<DejavooBody>(json), true);
                case "v2/Payment/Void":
                {
                    var body = JsonConvert.DeserializeObject<DejavooBody>(json);
                    var transaction = Find(body.Tpn, body.ReferenceId);
                    if (transaction is not null)
                    {
                        transaction.Voided = true;
                    }
                    return transaction ?? NotFound(body.ReferenceId);
                }
                case "v2/Payment/TipAdjust":
                {
                    var body = JsonConvert.DeserializeObject<DejavooBody>(json);
                    var transaction = Find(body.Tpn, body.ReferenceId);
                    if (transaction is not null)
                    {
                        var amounts = transaction.Amounts;
                        amounts.TipAmount = body.TipAmount ?? 0;
                        amounts.TotalAmount = amounts.Amount + amounts.TipAmount + amounts.FeeAmount;
                    }
                    return transaction ?? NotFound(body.ReferenceId);
                }
                case "v2/Payment/Status":
                {
                    var body = JsonConvert.DeserializeObject<StatusBody>(json);
                    return Find(body.Tpn, body.ReferenceId) ?? NotFound(body.ReferenceId);
                }
                case "v2/Payment/StatusList":
                {
                    var body = JsonConvert.DeserializeObject<StatusListBody>(json);
                    return new StatusListResponseData
                    {
                        Transactions = Transactions(body.Tpn)
                            .Where((_, index) => index + 1 >= body.TransactionFromIndex && index + 1 <= body.TransactionToIndex)
                            .ToArray(),
                        GeneralResponse = Result(TerminalAnswer.Approve, null)
                    };
                }
                case "v2/Payment/Settle":
                {
                    var body = JsonConvert.DeserializeObject<SettleBody>(json);
                    _batches[body.Tpn] = Batch(body.Tpn) + 1;
                    return new SettleResponseData { GeneralResponse = Result(TerminalAnswer.Approve, null) };
                }
                case "spin/v2/Common/TerminalStatus":
                {
                    var tpn = query["request.tpn"];
                    // In this stub, any nonblank TPN and auth key count as an online terminal,
                    // with no lookup against registered terminals; a real gateway answers only for
                    // terminals it knows and rejects other TPN and key pairs.
                    var known = !string.IsNullOrWhiteSpace(tpn) && !string.IsNullOrWhiteSpace(query["request.authkey"]);
                    return new ResponseData
                    {
                        GeneralResponse = known
                            ? new GeneralData { ResultCode = "0", StatusCode = "0000", Message = $"Terminal {tpn} is online" }
                            : new GeneralData { ResultCode = "2", StatusCode = "2001", Message = "Invalid TPN or Auth key" }
                    };
                }
                default:
                    return new ResponseData { GeneralResponse = new GeneralData { ResultCode = "2", StatusCode = "2404", Message = $"Unknown route {route}" } };
            }
        }

        /// <summary>
        /// Records a sale, auth or return as the cardholder answers it. Null stands for an answer
        /// that never arrives.
        /// </summary>
        private ResponseData Charge(DejavooBody body, bool isReturn)
        {
            var answer = _nextAnswer;
            var detailedMessage = _nextDetailedMessage;
            _nextAnswer = TerminalAnswer.Approve;
            _nextDetailedMessage = null;

            var transactions = Transactions(body.Tpn);
            var amount = answer == TerminalAnswer.PartialApproval ? Math.Round(body.Amount / 2, 2) : body.Amount;
            var tip = body.TipAmount ?? 0;
            var fee = isReturn ? 0 : Math.Round(amount * _feePercent / 100, 2);
            var transactionNumber = transactions.Count + 1;
            // Card type and last four digits are fixed here, the same on every transaction, and
            // nothing in the request changes them; a real terminal reports the card that the
            // cardholder actually presented.
            var transaction = new ResponseData
            {
                PaymentType = isReturn ? ReturnType : body.PaymentType,
                AuthCode = (transactionNumber * 7919 % 1000000).ToString("D6"),
                ReferenceId = body.ReferenceId,
                InvoiceNumber = body.InvoiceNumber,
                BatchNumber = Batch(body.Tpn).ToString(),
                TransactionNumber = transactionNumber.ToString(),
                Amounts = new AmountsData { Amount = amount, TipAmount = tip, FeeAmount = fee, TotalAmount = amount + tip + fee },
                CardData = new CardData { CardType = "Visa", Last4 = CardNumber.Substring(CardNumber.Length - 4) },
                GeneralResponse = Result(answer, detailedMessage)
            };
            transactions.Add(transaction);

            return answer == TerminalAnswer.NoAnswer ? null : transaction;
        }

        private static GeneralData Result(TerminalAnswer answer, string detailedMessage)
        {
            return answer switch
            {
                TerminalAnswer.Cancel => new GeneralData { ResultCode = "1", StatusCode = "1001", Message = "Canceled", DetailedMessage = detailedMessage },
                TerminalAnswer.Decline => new GeneralData { ResultCode = "1", StatusCode = "1015", Message = "Declined", DetailedMessage = detailedMessage },
                TerminalAnswer.PartialApproval => new GeneralData { ResultCode = "0", StatusCode = "0001", Message = "Partial Approved", DetailedMessage = detailedMessage },
                TerminalAnswer.Busy => new GeneralData { ResultCode = "1", StatusCode = "1000", Message = "Busy", DetailedMessage = "busy" },
                _ => new GeneralData { ResultCode = "0", StatusCode = "0000", Message = "Approved", DetailedMessage = detailedMessage }
            };
        }

        private static ResponseData NotFound(string referenceId)
        {
            return new ResponseData
            {
                ReferenceId = referenceId,
                GeneralResponse = new GeneralData { ResultCode = "2", StatusCode = "2001", Message = "Not found", DetailedMessage = $"Transaction {referenceId} was not found" }
            };
        }

        private ResponseData Find(string tpn, string referenceId)
        {
            var transactions = Transactions(tpn).Where(item => item.ReferenceId == referenceId).ToList();
            // A return sent under its sale's reference id does not hide the sale.
            return transactions.LastOrDefault(item => item.PaymentType != ReturnType) ?? transactions.LastOrDefault();
        }

        private List<ResponseData> Transactions(string tpn)
        {
            if (!_transactions.TryGetValue(tpn, out var transactions))
            {
                _transactions[tpn] = transactions = new List<ResponseData>();
            }
            return transactions;
        }

        private int Batch(string tpn)
        {
            return _batches.TryGetValue(tpn, out var batch) ? batch : 1;
        }
    }
}
