using WebSocket4Net;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using Resto.Front.Api;

namespace RenviNo.SyrvePOS.SmartTerminalPlugin
{
    /// <summary>
    /// Holds one WebSocket to the terminal on a fixed local address and replaces it with a fresh
    /// instance after every close or error.
    /// </summary>
    public class AsyncReconnectingClient
    {
        private WebSocket _ws;
        private readonly string _url = "ws://localhost:3000/echo";
        private readonly int _reconnectDelay = 5000; // 5 seconds
        private System.Threading.Timer _reconnectTimer;
        public bool isConnected = false;
        public int connectionAttempts = 0;
        private readonly SmartTerminalPlugin plugin;

        /// <summary>
        /// The last reply that is not a ServiceMessage; the payment loops wait for it.
        /// </summary>
        public volatile TerminalReply operationalData;

        public bool IsConnected => _ws?.State == WebSocketState.Open;

        public AsyncReconnectingClient(SmartTerminalPlugin plugin)
        {
            this.plugin = plugin;
            _ws = new WebSocket(_url);
            _ws.Opened += OnOpened;
            _ws.Closed += OnClosed;
            _ws.Error += OnError;
            _ws.MessageReceived += OnMessageReceived;
        }

        private void OnOpened(object sender, EventArgs e)
        {
            Console.WriteLine("WebSocket connected.");
            isConnected = true;

            // This identify request is answered by a ServiceMessage whose params carry the vendor
            // and model.
            var response = new
            {
                msgType = "ServiceMessage",
                version = 0,
                @params = new { method = "identify" }
            };

            SendObject(response);
            _reconnectTimer?.Dispose(); // Stop reconnect timer
        }

        private void OnClosed(object sender, EventArgs e)
        {
            Console.WriteLine("WebSocket closed.");
            // This runs before isConnected is cleared, so a drop from a live link still reads as
            // connected and gets the "lost" message.
            ShowConnectionError();
            isConnected = false; 
            ScheduleReconnect();
        }

        private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            Console.WriteLine($"WebSocket Error: {e.Exception}");
            ShowConnectionError();
            isConnected = false;
            // Only reconnect if the socket is NOT already trying to reconnect
            if (_ws.State != WebSocketState.Open && _ws.State != WebSocketState.Connecting)
            {
                ScheduleReconnect();
            }
        }

        private void ShowConnectionError()
        {
            if (isConnected)
            {
                PluginContext.Operations.AddErrorMessage(SmartTerminalPlugin.PLUGIN_NAME + ": зв'язок з терміналом втрачено", SmartTerminalPlugin.PLUGIN_NAME);
                return;
            }
            // Start sets the count to 1, so only the first failed connect warns staff; later
            // retries raise it and stay silent.
            if (connectionAttempts == 1)
                PluginContext.Operations.AddErrorMessage(SmartTerminalPlugin.PLUGIN_NAME + ": не вдалося з'єднатися з терміналом", SmartTerminalPlugin.PLUGIN_NAME);
        }

        private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            Console.WriteLine("Received: " + e.Message);
            // Parse as JSON
            try
            {
                dynamic data = JsonConvert.DeserializeObject(e.Message);

                // The error flag is checked first, so an error reply is never treated as a service
                // message; a message without the flag is not an error.
                if ((bool?)data.error == true)
                {
                    PluginContext.Log.Error(string.Format("Помилка на терміналі: {0}", data.errorDescription));
                }
                else if ((string)data.msgType == "ServiceMessage")
                {
                    this.processServiceMessage(data);
                }

                // Error replies are kept too, so a waiting payment ends with the terminal's text.
                if ((string)data.msgType != "ServiceMessage")
                    operationalData = JsonConvert.DeserializeObject<TerminalReply>(e.Message);
            }
            catch (JsonReaderException err)
            {
                // Parse error
                PluginContext.Log.Error($"Помилка парсингу JSON: {err.Message}");
            }
            catch (JsonSerializationException err)
            {
                // Deserialization error
                PluginContext.Log.Error($"Помилка десеріалізації JSON: {err.Message}");
            }
        }

        private void ScheduleReconnect()
        {
            connectionAttempts++;
            Console.WriteLine($"Attempting reconnect in {_reconnectDelay / 1000} seconds.");
            // The infinite period makes this a one-shot timer; each further failure schedules its
            // own new attempt and drops a pending one, so one drop raising both Error and Closed
            // replaces the socket once.
            _reconnectTimer?.Dispose();
            _reconnectTimer = new System.Threading.Timer(_ =>
            {
                Console.WriteLine("Reconnecting...");
                // The old socket is discarded and a new one gets the same four handlers, so any
                // change to the wiring must match the constructor.
                _ws.Dispose();
                _ws = new WebSocket(_url);
                _ws.Opened += OnOpened;
                _ws.Closed += OnClosed;
                _ws.Error += OnError;
                _ws.MessageReceived += OnMessageReceived;
                _ws.Open();
            }, null, _reconnectDelay, Timeout.Infinite);
        }

        /// <summary>
        /// The constructor does not connect, so Start must be called once.
        /// </summary>
        public void Start()
        {
            connectionAttempts++;
            _ws.Open();
        }

        public void Send(string message)
        {
            // When the socket is not open the message is dropped, not queued.
            if (_ws?.State == WebSocketState.Open)
            {
                _ws.Send(message);
            }
        }

        public void ClearOperationalData()
        {
            operationalData = null;
        }

        public void SendObject(object message)
        {
            Send(JsonConvert.SerializeObject(message));
        }
        private void processServiceMessage(dynamic obj)
        {
            if ((string)obj.@params.msgType == "identify")
            {
                PluginContext.Operations.AddNotificationMessage(SmartTerminalPlugin.PLUGIN_NAME + ": успішно підключено до терміналу " + (string)obj.@params.vendor + " " + (string)obj.@params.model, SmartTerminalPlugin.PLUGIN_NAME);
            }
        }
    }

    /// <summary>
    /// One reply of the terminal to a request; params is kept as the raw JSON object.
    /// </summary>
    public class TerminalReply
    {
        public bool error;
        public string errorDescription;
        public JObject @params;
    }
}
