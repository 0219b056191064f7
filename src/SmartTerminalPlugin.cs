/*
 * Plugin entry point that wires the payment-terminal pieces together at construction. It registers
 * a payment processor and starts the driver process for the configured mode, then starts the
 * reconnecting client and adds the menu button. Teardown disposes the registered items in reverse
 * order, then asks the driver to stop.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using System.IO;
using System.Reflection;
using RenviNo.SyrvePOS.SmartTerminalPlugin.Properties;
using static RenviNo.SyrvePOS.SmartTerminalPlugin.Helpers;
using System.Reactive.Linq;

namespace RenviNo.SyrvePOS.SmartTerminalPlugin
{
    [PluginLicenseModuleId(21016318)]
    public class SmartTerminalPlugin : IFrontPlugin
    {
        public static readonly string PLUGIN_NAME =  "SmartTerminalPlugin";
        public AsyncReconnectingClient asyncClient;

        public JsonDriverManager jsonDriverManager;


        /// <summary>
        /// A stack, so Dispose releases items in reverse order of registration: the menu button
        /// before the payment system registration.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();


        public Dictionary<Guid, XElement> ChequeDataList = new Dictionary<Guid, XElement>();
     

        public SmartTerminalPlugin()
        {
            //Додаємо терміналу OPL опції 
            SmartJsonPaymentProcessor eftPos = new SmartJsonPaymentProcessor(this);

            //Запускаємо генерик-драйвер для OPL
            string path = GetPluginDirectory();
            // The executable name follows the mode: "usb" gives drivers/genericDriverJsonUSB.exe
            // under the plugin directory, and "eth" gives genericDriverJsonETH.exe.
            jsonDriverManager = new JsonDriverManager($"{path}/drivers/genericDriverJson{Settings.Instance.Mode.ToUpper()}.exe");

            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(eftPos, true));

            asyncClient = new AsyncReconnectingClient(this);

            // The client connects only once the driver has been started.
            jsonDriverManager.StartAsync().GetAwaiter().GetResult();
            asyncClient.Start();

            subscriptions.Push(new PluginButtons(this));
        }

        ~SmartTerminalPlugin()
        {
            Dispose();
        }

        public static string GetPluginDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

  

        public void Dispose()
        {
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
            // The stop task is started but not awaited, so Dispose can return before the driver
            // process has exited.
            jsonDriverManager.StopAsync();
        }
    }
}
