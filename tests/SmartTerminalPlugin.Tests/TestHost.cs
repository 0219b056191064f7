using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenviNo.SyrvePOS.SmartTerminalPlugin.Tests
{
    /// <summary>The host stand-in with the plugin loaded, fed by the test instead of a console.</summary>
    public sealed class TestHost : IDisposable
    {
        private sealed class Typed : TextReader
        {
            public readonly Queue<string> Lines = new Queue<string>();
            public override string ReadLine() => Lines.Count > 0 ? Lines.Dequeue() : null;
        }

        private readonly Typed typed = new Typed();
        private readonly StringWriter text = new StringWriter();
        private readonly TextWriter output;
        public readonly Host.Host Host;

        /// <summary>
        /// The host stand-in's App.config points Address at this machine; Mono reads settings only
        /// from the entry assembly's config, which xunit's AppDomain lacks, so it is set here.
        /// </summary>
        static TestHost()
        {
            var settings = typeof(SmartTerminalPlugin).Assembly.GetType("RenviNo.SyrvePOS.SmartTerminalPlugin.Properties.Settings");
            ((ApplicationSettingsBase)settings.GetProperty("Default").GetValue(null))["Address"] = "127.0.0.1";
        }

        public TestHost()
        {
            output = TextWriter.Synchronized(text);
            Host = new Host.Host(typed, output);
            Host.Load();
        }

        public string Output
        {
            get { lock (output) return text.ToString(); }
        }

        /// <summary>Runs a command line with the lines the cashier types at the keyboard.</summary>
        public string Execute(string line, params string[] keyboard)
        {
            foreach (string typedLine in keyboard)
                typed.Lines.Enqueue(typedLine);
            int start = Output.Length;
            Host.Execute(line);
            return Output.Substring(start);
        }

        public void WaitUntil(Func<bool> condition, string what)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), "Timed out waiting for " + what + "; the host printed:\n" + Output);
        }

        public void Dispose() => Host.Execute("quit");
    }

    /// <summary>One host for a test class, connected to the driver stand-in.</summary>
    public sealed class ConnectedHost : IDisposable
    {
        public readonly TestHost Host = new TestHost();

        public ConnectedHost()
        {
            Host.WaitUntil(() => Host.Host.Plugin.asyncClient.IsConnected, "the terminal link");
        }

        public void Dispose() => Host.Dispose();
    }
}
