/*
 * Runs card payments and refunds for the front-office API by sending JSON requests to a bank
 * terminal through the plugin's shared asyncClient. Pay and Refund follow the same pattern: they
 * clear the client's operationalData, send a request object ("Purchase" or "ServiceRefund"), then
 * poll every 100 ms until the connection drops, an error reply arrives, or a reply's params
 * appear. Pay saves the reply as rollback data and as custom data, and caches a receipt XElement
 * per order in plugin.ChequeDataList. ReturnPayment and EmergencyCancelPayment later read that
 * rollback data to get the RRN, while ReturnPaymentWithoutOrder asks the cashier to type it. Both
 * waits read the same operationalData field, so each one takes whatever reply lands there after
 * its own clear.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Newtonsoft.Json;
using System.Data.SqlClient;
using SuperSocket.ClientEngine;
using WebSocket4Net;

namespace RenviNo.SyrvePOS.SmartTerminalPlugin
{
    /// <summary>
    /// Registered under the key "SMART". Only the interactive pay and return paths talk to the
    /// terminal. The silent variants and the data-collection hooks are empty.
    /// </summary>
    public class SmartJsonPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Owns the terminal client and the per-order cheque cache, both shared by every call on
        /// this processor.
        /// </summary>
        private SmartTerminalPlugin plugin;

        public string PaymentSystemKey => "SMART";
        public string PaymentSystemName => "SmartPay";

        public SmartJsonPaymentProcessor(SmartTerminalPlugin plugin)
        {
            this.plugin = plugin;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Cancellation is handled as a normal refund, so it depends on the rollback data that Pay
        /// stored in the same context.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operations, IReceiptPrinter printer, 
            IViewManager viewManager, IPaymentDataContext context)
        {
            // Checking the connection before building the request makes Pay fail immediately if
            // the terminal is unreachable.
            if (!plugin.asyncClient.IsConnected)
            {
                throw new PaymentActionFailedException("Немає зв'язку з банківським терміналом");
            }

            // The merchant is looked up by the point-of-sale name. A null result means that point
            // of sale has no configuration.
            String Merchant = Settings.Instance.TryGetMerchant(pointOfSale.Name);

            if (Merchant == null)
            {
                throw new PaymentActionFailedException("Не вдалося знайти конфігурацію точки продажу " + pointOfSale.Name);
            }

            // The invariant culture keeps a dot separator, so 12.5m is sent as "12.5" even on a
            // machine whose locale writes "12,5".
            var purchase = new
            {
                method = "Purchase",
                step = 0,
                @params = new
                {
                    amount = sum.ToString(CultureInfo.InvariantCulture),  // Ожидаемая сумма покупки/возврата по PLN
                    transactionNumber = "",                               // номер транзакции (тут не заполняется)
                    merchantId = Merchant                                 // идентификатор клиента
                }
            };
            
            // Clearing before sending keeps the loop below from mistaking a reply left over from
            // an earlier operation for this one.
            plugin.asyncClient.ClearOperationalData();
            plugin.asyncClient.SendObject(purchase);



            // The loop has no timeout. It blocks the calling thread until the connection is lost,
            // an error reply arrives, or a successful reply arrives.
            while (true)
            {
                if (!plugin.asyncClient.IsConnected)
                {
                    throw new PaymentActionFailedException("Втрачено зв'язок з банківським терміналом");
                }

                if (plugin.asyncClient.operationalData != null)
                {
                    if (plugin.asyncClient.operationalData.error)
                    {
                        throw new PaymentActionFailedException(plugin.asyncClient.operationalData.errorDescription);
                    }
                    else
                    {
                        // The reply params are re-serialized here, before any fields are added to
                        // the dynamic object, so jsonStr holds the terminal's answer as it
                        // arrived.
                        dynamic data = plugin.asyncClient.operationalData.@params;
                        string jsonStr = JsonConvert.SerializeObject(data);
                        
                        // Only the fields of SmartJsonPaymentRollbackParams are kept as rollback
                        // data. ReturnPayment later needs its rrn.
                        SmartJsonPaymentRollbackParams rollbackParams = JsonConvert.DeserializeObject<SmartJsonPaymentRollbackParams>(jsonStr);
                        context.SetRollbackData(rollbackParams);

                        // The raw reply is stored first and then replaced, further down this
                        // branch, by the card summary JSON.
                        context.SetCustomData(jsonStr);

                        // Adds PascalCase copies of the bank fields onto the reply object, for
                        // example paymentSystem "visa" becomes PaymentSystem "VISA". These copies
                        // are read back when the cheque element and the summary below are built.
                        data.PaymentSystem = ((string)data.paymentSystem).ToUpper();
                        data.AcquirerId = (string)data.bankAcquirer;
                        data.AuthorizationCode = (string)data.approvalCode;
                        data.CardNumber = (string)data.pan;
                        data.Rrn = (string)data.rrn;

                        data.OperationName = "Оплата";
                        data.PaymentAmount = sum;
                        data.CommissionAmount = 0m;

                        // Removing first lets a repeat payment on the same order replace the
                        // cached cheque instead of adding a second entry under an existing key.
                        plugin.ChequeDataList.Remove(order.Id);
                        plugin.ChequeDataList.Add(order.Id, Helpers.JSONPurchaseParamsToXElement(data));

                        // The cheque element is turned into a JSON string and nested inside the
                        // summary as a single field.
                        string chequeDataJson = JsonConvert.SerializeObject(plugin.ChequeDataList[order.Id]);

                        string cardPaymentItemAdditionalDataJson = JsonConvert.SerializeObject(new
                        {
                            CardNumber = (string)data.CardNumber,
                            PaymentSystem = (string)data.PaymentSystem,
                            AcquirerId = (string)data.AcquirerId,
                            AuthorizationCode = (string)data.AuthorizationCode,
                            Rrn = (string)data.Rrn,
                            OperationName = (string)data.OperationName,
                            PaymentAmount = (string)data.PaymentAmount,
                            CommissionAmount = (string)data.CommissionAmount,
                            ChequeData = chequeDataJson
                        });

                        context.SetCustomData(cardPaymentItemAdditionalDataJson);

                        break;
                    }

                }

                // A 100 ms pause between checks keeps the wait from spinning the CPU.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Refunds the amount using the RRN from the rollback data that Pay saved. It then rebuilds
        /// the cached cheque and the custom data from the refund reply.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("Повернення платежу замовлення " + orderId.ToString());


            // The merchant is only checked to exist here and is not sent in the refund request.
            if (Settings.Instance.TryGetMerchant(pointOfSale.Name) == null)
            {
                throw new PaymentActionFailedException("Не вдалося знайти конфігурацію точки продажу " + pointOfSale.Name);
            }

            SmartJsonPaymentRollbackParams rollbackData = context.GetRollbackData<SmartJsonPaymentRollbackParams>();
            if (rollbackData == null)
            {
                throw new PaymentActionFailedException("Помилка повернення платежу: немає ролбек-даних");
            }

            // Without an RRN the terminal cannot identify the original transaction, so the refund
            // stops before anything is sent.
            if (rollbackData.rrn == null)
            {
                throw new PaymentActionFailedException("Помилка повернення платежу: немає RRN");
            }

            // Blocks until the terminal answers. It throws PaymentActionFailedException on lost
            // connection or an error reply.
            dynamic data = Refund(sum, rollbackData.rrn);
            string jsonStr = JsonConvert.SerializeObject(data);
            context.SetCustomData(jsonStr);

            // Casting orderId to Guid requires it to have a value. A null orderId throws
            // InvalidOperationException at this point.
            plugin.ChequeDataList.Remove((Guid)orderId);
            plugin.ChequeDataList.Add((Guid)orderId, Helpers.JSONPurchaseParamsToXElement(data));
            string chequeDataJson = JsonConvert.SerializeObject(plugin.ChequeDataList[(Guid)orderId]);

            // The card number comes from the refund reply, which carries bank data because the
            // request sets returnBankData.
            string cardNumber = (string)data.pan;

            var additionalData = new CardPaymentItemAdditionalData(cardNumber, chequeDataJson); 
            string additionalDataJson = JsonConvert.SerializeObject(additionalData);

            context.SetCustomData(additionalDataJson);
        }

        /// <summary>
        /// Sends a ServiceRefund of sum for the transaction with this rrn and returns the params of
        /// the terminal's answer.
        /// </summary>
        private dynamic Refund(decimal sum, string rrn)
        {
            // Refund is used both with rollback data and with a typed-in RRN, so it checks the
            // connection itself.
            if (!plugin.asyncClient.IsConnected)
            {
                throw new PaymentActionFailedException("Помилка повернення платежу: термінал недоступний");
            }


            var serviceRefund = new
            {
                method = "ServiceRefund",
                step = 0,
                @params = new
                {
                    amount = sum.ToString(CultureInfo.InvariantCulture),  // Ожидаемая сумма покупки/возврата по PLN
                    rrn = rrn,                                            // RRN или код авторизации
                    transactionNumber = "",                               // номер транзакции
                    returnBankData = "1"                                  // признак того, что необходимо в ответе вернуть джсон с данными банка
                }
            };

            // This uses the same clear, send and poll sequence as Pay, so the stale-reply and
            // no-timeout behaviour apply here too.
            plugin.asyncClient.ClearOperationalData();
            plugin.asyncClient.SendObject(serviceRefund);

            while (true)
            {
                if (!plugin.asyncClient.IsConnected)
                {
                    throw new PaymentActionFailedException("Втрачено зв'язок з банківським терміналом");
                }

                if (plugin.asyncClient.operationalData != null)
                {
                    if (plugin.asyncClient.operationalData.error)
                    {
                        throw new PaymentActionFailedException(plugin.asyncClient.operationalData.errorDescription);
                    }
                    else
                    {
                        // The params are returned as they arrived. Callers read fields such as pan
                        // from them dynamically.
                        return plugin.asyncClient.operationalData.@params;
                    }
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The silent operations do nothing, and CanPaySilently returns false.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// With no order there is no payment context or cheque cache entry to update, so the refund
        /// reply is only written to the log.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // There is no rollback data without an order, so the cashier types the RRN.
            if (!TryGetRRN(cashier, viewManager, out string rrn))
            {
                throw new PaymentActionFailedException("Помилка повернення платежу: немає RRN");
            }

            PluginContext.Log.Info("Повернення без замовлення, RRN " + rrn + ": " + JsonConvert.SerializeObject(Refund(sum, rrn)));
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Returns false when the cashier leaves the input empty or enters anything other than 12
        /// characters. Only the length is checked, so any 12 characters are accepted.
        /// </summary>
        private bool TryGetRRN(IUser cashier, IViewManager viewManager, out string rrn)
        {
            // Длина RRN
            int length = 12;

            // вводим и проверяем
            rrn = viewManager.ShowKeyboard("Введите RRN транзакции, по которой следует произвести возврат", "", true, length, false, false);
            if (String.IsNullOrEmpty(rrn))
            {
                PluginContext.Log.Info("Return canceled by user " + cashier.Name);
                return false;
            }

            if (rrn.Length != length)
            {
                // The length error stays visible to the cashier for one minute and is also logged.
                PluginContext.Operations.AddErrorMessage(string.Format("RRN должен состоять из {0} цифр", length), "Privat bank", TimeSpan.FromMinutes(1));
                PluginContext.Log.Info(string.Format("Не удалось произвести возврат. RRN должен состоять из {0} цифр", length));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returning a payment silently is not supported, so no refund reaches the terminal on this
        /// path.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }
    }
}
