using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RenviNo.SyrvePOS.SmartTerminalPlugin.Tests
{
    public class TerminalLinkTests
    {
        [Fact]
        public void Loading_the_plugin_starts_the_driver_and_reports_the_link_to_staff()
        {
            using var host = new TestHost();
            host.WaitUntil(() => host.Output.Contains("NOTIFICATION: SmartTerminalPlugin: успішно підключено до терміналу StandIn JSON-T1"), "the connected notification");
            Assert.Contains("[JSONDriver] Driver stand-in genericDriverJsonETH.exe started with arguments: -ip 127.0.0.1 -wsp 3000", host.Output);

            // Stopping the driver drops the WebSocket, and WaitUntil then polls every 100 ms, up
            // to 300 times (about 30 s), for the lost-link error.
            host.Host.Plugin.jsonDriverManager.StopAsync().Wait();
            host.WaitUntil(() => host.Output.Contains("ERROR: SmartTerminalPlugin: зв'язок з терміналом втрачено"), "the lost-link message");
        }
    }

    public class PaymentTests : IClassFixture<ConnectedHost>
    {
        /// <summary>
        /// The point of sale used for every approved payment; the purchase test expects the
        /// terminal to receive merchantId "1" for it.
        /// </summary>
        private const string Shop = "ТОВ LiqPay/95458569";
        private readonly TestHost host;

        public PaymentTests(ConnectedHost fixture)
        {
            host = fixture.Host;
        }

        /// <summary>
        /// The host numbers each payment Payments.Count + 1 and adds it before running it, so
        /// Last() is this payment even when it fails, and the assert turns a failure into a test
        /// failure.
        /// </summary>
        private Host.Payment Pay(string sum)
        {
            string said = host.Execute($"pay {sum} {Shop}");
            Host.Payment payment = host.Host.Payments.Last();
            Assert.Contains($"Payment {payment.Number} done.", said);
            return payment;
        }

        /// <summary>
        /// The cast throws if the plugin stored rollback data of another type, and .rrn throws if
        /// it stored none.
        /// </summary>
        private static string Rrn(Host.Payment payment) => ((SmartJsonPaymentRollbackParams)payment.RollbackData).rrn;

        /// <summary>
        /// The driver prints each request before it answers, so once a later purchase is seen,
        /// a request for the refused amount would have been seen before it.
        /// </summary>
        private void AssertNothingSentSince(int start, string refusedAmount)
        {
            Pay("1.01");
            host.WaitUntil(() => host.Output.Substring(start).Contains("\"amount\":\"1.01\""), "the later purchase at the terminal");
            Assert.DoesNotContain("\"amount\":\"" + refusedAmount + "\"", host.Output.Substring(start));
        }

        [Fact]
        public void Payment_is_approved_with_card_data_slip_and_rollback_rrn()
        {
            Host.Payment payment = Pay("125.50");
            string rrn = Rrn(payment);
            Assert.Matches("^[0-9]{12}$", rrn);

            JObject data = JObject.Parse(payment.CustomData);
            Assert.Equal("411111******1111", (string)data["CardNumber"]);
            Assert.Equal(rrn, (string)data["Rrn"]);
            Assert.Equal("125.50", (string)data["PaymentAmount"]);
            // Two spaces after the colon, as the receipt text lays the RRN out.
            Assert.Contains("RRN:  " + rrn, (string)data["ChequeData"]);
            // The amount reaches the terminal as the same text the host was given ("125.50", not
            // 125.5), with an empty transactionNumber.
            host.WaitUntil(() => host.Output.Contains("\"params\":{\"amount\":\"125.50\",\"transactionNumber\":\"\",\"merchantId\":\"1\"}"), "the purchase at the terminal");
        }

        [Fact]
        public void Return_refunds_the_payment_and_a_second_return_gets_the_terminals_refusal()
        {
            Host.Payment payment = Pay("40");
            Assert.Contains($"Return of payment {payment.Number} done.", host.Execute($"return {payment.Number}"));
            Assert.Equal("411111******1111", (string)JObject.Parse(payment.CustomData)["CardNumber"]);

            // After the first return the driver's journal has 0 left of this purchase, so a second
            // refund of 40 is refused, and the driver's text becomes the exception message.
            Assert.Contains($"Return of payment {payment.Number} failed: Refund of 40 exceeds what is left of purchase {Rrn(payment)}",
                host.Execute($"return {payment.Number}"));
        }

        [Fact]
        public void Emergency_cancel_refunds_the_payment()
        {
            Host.Payment payment = Pay("15");
            Assert.Contains($"Emergency cancel of payment {payment.Number} done.", host.Execute($"cancel {payment.Number}"));
            // The emergency cancel used up all 15 as a refund, so the next return is refused by
            // the driver.
            Assert.Contains("exceeds what is left", host.Execute($"return {payment.Number}"));
        }

        [Fact]
        public void Point_of_sale_missing_from_merchant_list_is_refused_before_anything_is_sent()
        {
            int start = host.Output.Length;
            // Unknown has no merchant configuration, so the plugin refuses the payment and sends
            // no request to the terminal.
            Assert.Contains("failed: Не вдалося знайти конфігурацію точки продажу Unknown", host.Execute("pay 7.77 Unknown"));
            AssertNothingSentSince(start, "7.77");
        }

        [Fact]
        public void Refused_payment_fails_with_the_terminals_text_and_leaves_no_rollback_data()
        {
            // The driver refuses 0 because it accepts only amounts above zero; the host has still
            // added the payment to its list.
            Assert.Contains("failed: Invalid amount: 0", host.Execute($"pay 0 {Shop}"));
            int number = host.Host.Payments.Last().Number;
            // The refused payment stored no rollback data, so the return fails inside the plugin
            // and no request is sent.
            Assert.Contains($"Return of payment {number} failed: Помилка повернення платежу: немає ролбек-даних", host.Execute($"return {number}"));
        }

        [Fact]
        public void Return_without_order_refunds_by_the_rrn_the_cashier_types()
        {
            Host.Payment payment = Pay("50");
            // The RRN is queued as the line the cashier types when the plugin opens the keyboard.
            Assert.Contains("Return without order done.", host.Execute($"return-without-order 50 {Shop}", Rrn(payment)));
            Assert.Contains("exceeds what is left", host.Execute($"return {payment.Number}"));
        }

        [Fact]
        public void Rrn_of_wrong_length_is_rejected_and_nothing_is_sent()
        {
            int start = host.Output.Length;
            // Five digits instead of twelve: the plugin shows an error, then fails the return for
            // lack of an RRN.
            string said = host.Execute($"return-without-order 7.78 {Shop}", "12345");
            Assert.Contains("ERROR: RRN должен состоять из 12 цифр", said);
            Assert.Contains("Return without order failed: Помилка повернення платежу: немає RRN", said);
            AssertNothingSentSince(start, "7.78");
        }
    }

    public class PluginButtonTests
    {
        [Fact]
        public void Button_shows_its_popup_and_leaves_the_menu_with_the_payment_system_when_the_plugin_goes()
        {
            // No using statement here, because the test disposes the host halfway through and then
            // keeps using it.
            var host = new TestHost();
            Assert.Contains("POPUP Test: Text", host.Execute("menu Test Buttron"));
            // Dispose runs "quit", which disposes the plugin; the host's Disposable.Create
            // callbacks then remove the button and set PaymentSystem back to null.
            host.Dispose();
            Assert.Contains("There is no button \"Test Buttron\" in the plugins menu", host.Execute("menu Test Buttron"));
            Assert.Null(host.Host.PaymentSystem);
        }
    }

    public class HelpersTests
    {
        [Fact]
        public void Receipt_lines_become_left_elements_and_control_characters_alone_are_rejected()
        {
            // Each line of the receipt, split at CRLF, becomes its own left element, in the same
            // order.
            var doc = Helpers.ReceiptToXElement("ЧЕК\r\nРазом: 10.00");
            Assert.Equal(new[] { "ЧЕК", "Разом: 10.00" }, doc.Elements("left").Select(e => e.Value));

            // A receipt made only of control characters throws ArgumentException.
            Assert.Throws<ArgumentException>(() => Helpers.ReceiptToXElement("\u0001\u0002\r\n"));
        }
    }
}
