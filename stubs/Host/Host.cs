// Stand-in for the POS front-office host that loads Resto.Front.Api plug-ins; the real host is not
// rebuilt. It does the host's part and no more: it sets PluginContext, creates the plugin as the host
// does, keeps what the plugin registers, prints what staff would see, and runs typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reactive.Disposables;
using System.Text;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using RenviNo.SyrvePOS.SmartTerminalPlugin;

namespace Host
{
    public class Host : IOperationService, IViewManager, IReceiptPrinter, ILog
    {
        private const string Help = "Commands: pay <sum> <point of sale>, return <n>, cancel <n>, " +
            "return-without-order <sum> <point of sale>, menu <caption>, quit";

        private readonly TextReader input;
        private readonly TextWriter output;
        private readonly Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> buttons =
            new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();
        private readonly Named cashier = new Named("Cashier");

        public readonly List<Payment> Payments = new List<Payment>();
        public IPaymentProcessor PaymentSystem { get; private set; }
        public SmartTerminalPlugin Plugin { get; private set; }

        /// <summary>The plugin writes from several threads, so output must be synchronized, as Console.Out is.</summary>
        public Host(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        public static void Main()
        {
            Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
            var host = new Host(Console.In, Console.Out);
            host.Load();
            host.output.WriteLine(Help);
            while (host.Execute(host.input.ReadLine()))
            {
            }
        }

        public void Load()
        {
            PluginContext.Log = this;
            PluginContext.Operations = this;
            Plugin = new SmartTerminalPlugin();
        }

        /// <summary>Runs one command line; returns false once the plugin is unloaded.</summary>
        public bool Execute(string line)
        {
            string[] words = (line ?? "quit").Trim().Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            string[] sumAndName = rest.Split(new[] { ' ' }, 2);
            switch (words[0])
            {
                case "quit":
                    Plugin.Dispose();
                    return false;
                case "pay":
                    if (!TryParseSum(sumAndName, out decimal sum))
                        break;
                    var payment = new Payment(Payments.Count + 1, sum, new Named(sumAndName[1]));
                    Payments.Add(payment);
                    Run("Payment " + payment.Number, payment, () => PaymentSystem.Pay(sum, payment.Order, null, Guid.NewGuid(),
                        payment.PointOfSale, cashier, this, this, this, payment));
                    break;
                case "return":
                    if (TryFindPayment(rest, out Payment returned))
                        Run("Return of payment " + returned.Number, returned, () => PaymentSystem.ReturnPayment(returned.Sum, returned.Order.Id,
                            Guid.Empty, Guid.NewGuid(), returned.PointOfSale, cashier, this, this, returned));
                    break;
                case "cancel":
                    if (TryFindPayment(rest, out Payment cancelled))
                        Run("Emergency cancel of payment " + cancelled.Number, cancelled, () => PaymentSystem.EmergencyCancelPayment(cancelled.Sum,
                            cancelled.Order.Id, Guid.Empty, Guid.NewGuid(), cancelled.PointOfSale, cashier, this, this, cancelled));
                    break;
                case "return-without-order":
                    if (TryParseSum(sumAndName, out decimal refund))
                        Run("Return without order", null, () => PaymentSystem.ReturnPaymentWithoutOrder(refund, null, Guid.Empty,
                            new Named(sumAndName[1]), cashier, this, this));
                    break;
                case "menu":
                    if (buttons.TryGetValue(rest, out var press))
                        press((this, this));
                    else
                        output.WriteLine("There is no button \"" + rest + "\" in the plugins menu");
                    break;
                default:
                    output.WriteLine(Help);
                    break;
            }
            return true;
        }

        private bool TryParseSum(string[] sumAndName, out decimal sum)
        {
            sum = 0;
            if (sumAndName.Length == 2 && decimal.TryParse(sumAndName[0], NumberStyles.Number, CultureInfo.InvariantCulture, out sum))
                return true;
            output.WriteLine("Expected: <sum> <point of sale>, the sum with a dot");
            return false;
        }

        private bool TryFindPayment(string number, out Payment payment)
        {
            payment = int.TryParse(number, out int n) && n >= 1 && n <= Payments.Count ? Payments[n - 1] : null;
            if (payment == null)
                output.WriteLine("There is no payment " + number);
            return payment != null;
        }

        private void Run(string what, Payment payment, Action action)
        {
            try
            {
                action();
                output.WriteLine(what + " done." + (payment == null ? "" : " Custom data: " + payment.CustomData));
            }
            catch (PaymentActionFailedException ex)
            {
                output.WriteLine(what + " failed: " + ex.Message);
            }
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessRefundsWithoutOrder)
        {
            PaymentSystem = paymentProcessor;
            output.WriteLine("Payment system registered: " + paymentProcessor.PaymentSystemName + " (" + paymentProcessor.PaymentSystemKey + ")");
            return Disposable.Create(() => PaymentSystem = null);
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback)
        {
            buttons[caption] = callback;
            return Disposable.Create(() => buttons.Remove(caption));
        }

        public void AddErrorMessage(string message, string source) => output.WriteLine("ERROR: " + message);

        public void AddErrorMessage(string message, string source, TimeSpan timeout) => output.WriteLine("ERROR: " + message);

        public void AddNotificationMessage(string message, string source) => output.WriteLine("NOTIFICATION: " + message);

        public void ShowOkPopup(string title, string message) => output.WriteLine("POPUP " + title + ": " + message);

        public string ShowKeyboard(string caption, string initialText, bool isMultiline, int maxLength, bool isUpperCase, bool isPassword)
        {
            output.WriteLine("KEYBOARD " + caption + ":");
            return input.ReadLine();
        }

        public void Info(string message) => output.WriteLine("[info] " + message);

        public void Warn(string message) => output.WriteLine("[warn] " + message);

        public void Error(string message) => output.WriteLine("[error] " + message);
    }

    /// <summary>A point of sale or a cashier: the plugin reads only their names.</summary>
    public class Named : IPointOfSale, IUser
    {
        public Named(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    /// <summary>One payment and the data the host keeps for it.</summary>
    public class Payment : IPaymentDataContext
    {
        public Payment(int number, decimal sum, Named pointOfSale)
        {
            Number = number;
            Sum = sum;
            PointOfSale = pointOfSale;
        }

        public int Number { get; }
        public decimal Sum { get; }
        public Named PointOfSale { get; }
        public Order Order { get; } = new Order();
        public object RollbackData { get; private set; }
        public string CustomData { get; private set; }

        public void SetRollbackData<T>(T data) where T : class => RollbackData = data;

        public T GetRollbackData<T>() where T : class => RollbackData as T;

        public void SetCustomData(string data) => CustomData = data;
    }
}
