/*
 * Adds one button to the plugins menu that shows a fixed popup when pressed, and removes it again
 * on Dispose through the held subscription.
 */
using System;
using System.Reactive.Disposables;
using WebSocket4Net;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace RenviNo.SyrvePOS.SmartTerminalPlugin
{
    internal class PluginButtons :IDisposable
    {
        private readonly CompositeDisposable subscriptions;


        SmartTerminalPlugin plugin;


        public PluginButtons(SmartTerminalPlugin plugin)
        {
            this.plugin = plugin;
            subscriptions = new CompositeDisposable();


            // The button's subscription goes into the composite so that Dispose removes it.
            subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Test Buttron", x =>
            {
                x.Item1.ShowOkPopup("Test", "Text");
            }));
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
