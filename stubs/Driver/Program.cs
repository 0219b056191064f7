// Stand-in for the bank's JSON driver (drivers/genericDriverJsonETH.exe and genericDriverJsonUSB.exe)
// and the card terminal behind it, which cannot be had here. It prints its arguments and every
// request, and serves the plugin's WebSocket on ws://localhost:<-wsp, else 3000>/echo. It keeps a
// journal of its purchases while it runs and answers from it; its card is a test card.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace GenericDriverJson
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("Driver stand-in " + AppDomain.CurrentDomain.FriendlyName + " started with arguments: " + (args.Length == 0 ? "(none)" : string.Join(" ", args)));
            int at = Array.IndexOf(args, "-wsp");
            int port = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 3000;

            var server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<Terminal>("/echo");
            server.Start();
            Console.WriteLine("Listening on ws://localhost:" + port + "/echo");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>One connection of the plugin; all connections share the terminal's journal.</summary>
    internal class Terminal : WebSocketBehavior
    {
        private class Entry
        {
            public JObject Purchase;
            public decimal Left;
        }

        private static readonly Dictionary<string, Entry> Journal = new Dictionary<string, Entry>();
        private static readonly Random Random = new Random();
        private static readonly string[] SlipFields = { "bankAcquirer", "pan", "terminalId", "paymentSystem", "approvalCode", "rrn" };

        protected override void OnMessage(MessageEventArgs e)
        {
            Console.WriteLine("Request: " + e.Data);
            JObject reply;
            lock (Journal)
                reply = Answer(JObject.Parse(e.Data));
            Send(reply.ToString(Formatting.None));
        }

        private static JObject Answer(JObject request)
        {
            var @params = request["params"] as JObject ?? new JObject();
            if ((string)request["msgType"] == "ServiceMessage")
            {
                if ((string)@params["method"] != "identify")
                    return Reply(request, "Unknown service method " + @params["method"]);
                // A service message's answer carries no error fields, only its params.
                return new JObject
                {
                    ["params"] = new JObject { ["msgType"] = "identify", ["vendor"] = "StandIn", ["model"] = "JSON-T1" },
                    ["msgType"] = request["msgType"]
                };
            }

            switch ((string)request["method"])
            {
                case "Purchase": return Purchase(request, @params);
                case "ServiceRefund": return Refund(request, @params);
                default: return Reply(request, "Unknown method " + request["method"]);
            }
        }

        private static JObject Purchase(JObject request, JObject @params)
        {
            if (!TryGetAmount(@params, out decimal amount))
                return Reply(request, "Invalid amount: " + @params["amount"]);

            string rrn;
            do rrn = Digits(12); while (Journal.ContainsKey(rrn));
            var now = DateTime.Now;
            var purchase = new JObject
            {
                ["pan"] = "411111******1111",
                ["bankAcquirer"] = "STAND-IN BANK",
                ["terminalId"] = "T0000001",
                ["paymentSystem"] = "Visa",
                ["approvalCode"] = Digits(6),
                ["rrn"] = rrn,
                ["amount"] = (string)@params["amount"],
                ["merchant"] = (string)@params["merchantId"],
                ["date"] = now.ToString("dd.MM.yyyy"),
                ["time"] = now.ToString("HH:mm:ss")
            };
            Journal.Add(rrn, new Entry { Purchase = purchase, Left = amount });
            return Reply(request, null, purchase);
        }

        private static JObject Refund(JObject request, JObject @params)
        {
            string rrn = (string)@params["rrn"] ?? "";
            if (!Journal.TryGetValue(rrn, out Entry entry))
                return Reply(request, "No purchase with RRN " + rrn);
            if (!TryGetAmount(@params, out decimal amount))
                return Reply(request, "Invalid amount: " + @params["amount"]);
            if (amount > entry.Left)
                return Reply(request, "Refund of " + amount + " exceeds what is left of purchase " + rrn + ": " + entry.Left);

            entry.Left -= amount;
            var slip = new JObject();
            foreach (string field in SlipFields)
                slip[field] = entry.Purchase[field];
            return Reply(request, null, slip);
        }

        /// <summary>A readable positive amount, with a dot as the decimal separator.</summary>
        private static bool TryGetAmount(JObject @params, out decimal amount)
        {
            return decimal.TryParse((string)@params["amount"], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount)
                && amount > 0;
        }

        private static string Digits(int count)
        {
            var digits = new char[count];
            for (int i = 0; i < count; i++)
                digits[i] = (char)('0' + Random.Next(10));
            return new string(digits);
        }

        /// <summary>A reply with error and errorDescription, and the request's msgType and method.</summary>
        private static JObject Reply(JObject request, string error, JObject @params = null)
        {
            var reply = new JObject
            {
                ["params"] = @params ?? new JObject(),
                ["error"] = error != null,
                ["errorDescription"] = error ?? ""
            };
            foreach (string name in new[] { "msgType", "method" })
                if (request[name] != null)
                    reply[name] = request[name];
            return reply;
        }
    }
}
