/*
 * Runs an external driver executable as a hidden child process and controls its lifetime.
 * StartAsync and StopAsync serialize through one semaphore. A start first stops the held process,
 * kills other processes with the same file name and waits for the WebSocket port to free up, then
 * launches with arguments built from Settings. Driver stdout and stderr lines go to the plugin
 * log, and the Exited event clears the running flag and completes a task that the stop path awaits
 * with a timeout.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using RenviNo.SyrvePOS.SmartTerminalPlugin.Properties;


namespace RenviNo.SyrvePOS.SmartTerminalPlugin
{
    public class JsonDriverManager : IDisposable
    {
        /// <summary>
        /// Passed to the driver as -wsp in eth mode, and polled before every start.
        /// </summary>
        private const int WebSocketPort = 3000;
        private Process jsonDriverProcess;
        private readonly string exePath;
        /// <summary>
        /// Written from the Exited event thread as well as under the lock, hence volatile.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// Completed when the current process exits; StopInternalAsync waits on it for up to five
        /// seconds.
        /// </summary>
        private TaskCompletionSource<bool> _exitTcs;
        private readonly SemaphoreSlim _lifecycleLock = new SemaphoreSlim(1, 1);

        public JsonDriverManager(string pathToExe)
        {
            exePath = pathToExe;
        }


        /// <summary>
        /// True only if Start reported a new process, the handle is set and the process has not
        /// exited.
        /// </summary>
        public bool IsRunning =>
            _isRunning && jsonDriverProcess is not null && !IsProcessExited(jsonDriverProcess);

        private static bool IsProcessExited(Process p)
        {
            // Any exception from HasExited is treated as exited, so callers never throw here.
            try { return p.HasExited; }
            catch { return true; }
        }

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            // Cancellation while waiting for the lock propagates to the caller. Later failures,
            // including cancellation during the port wait, are caught below and only logged.
            await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Stops and disposes the previous process first, so a restart does not leave the
                // old instance holding the port.
                await StopInternalAsync().ConfigureAwait(false);

                KillOrphanedProcesses();

                await WaitForPortFreeAsync(WebSocketPort, TimeSpan.FromSeconds(5), cancellationToken)
                    .ConfigureAwait(false);

                string arguments = BuildArguments();

                jsonDriverProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = arguments,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = System.Text.Encoding.UTF8
                    },
                    EnableRaisingEvents = true
                };

                jsonDriverProcess.OutputDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        PluginContext.Log.Info("[JSONDriver] " + e.Data);
                };

                jsonDriverProcess.ErrorDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        PluginContext.Log.Error("[JSONDriver] " + e.Data);
                };

                // RunContinuationsAsynchronously keeps code that awaits this task from running
                // inline on the thread that raises Exited.
                var exitTcs = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _exitTcs = exitTcs;

                // The handler captures the local exitTcs rather than the field, so a late exit of
                // this process cannot complete the task of a later start.
                jsonDriverProcess.Exited += (s, e) =>
                {
                    PluginContext.Log.Info("Процес JSON-драйвера справді завершився.");
                    _isRunning = false;
                    exitTcs.TrySetResult(true);
                };

                PluginContext.Log.Info("Запускаємо JSON-драйвер...");

                // Start returns true when a new process was launched. Output reading can begin
                // only after Start, since BeginOutputReadLine needs a running process.
                _isRunning = jsonDriverProcess.Start();

                jsonDriverProcess.BeginOutputReadLine();
                jsonDriverProcess.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Помилка при спробі запуску JSON драйвера: " + ex.Message);
                _isRunning = false;
            }
            finally
            {
                _lifecycleLock.Release();
            }
        }

        public async Task StopAsync()
        {
            await _lifecycleLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await StopInternalAsync().ConfigureAwait(false);
            }
            finally
            {
                _lifecycleLock.Release();
            }
        }

        // Called with _lifecycleLock held — must not try to acquire it.
        private async Task StopInternalAsync()
        {
            if (jsonDriverProcess is null) return;

            try
            {
                if (!IsProcessExited(jsonDriverProcess))
                {
                    PluginContext.Log.Info("Зупиняємо процес JSON-драйвера...");
                    // Kill does not wait for the exit, so the Exited-driven task is awaited for at
                    // most five seconds; on timeout only a warning is logged.
                    jsonDriverProcess.Kill();

                    var waitTask = _exitTcs?.Task ?? Task.CompletedTask;
                    var completed = await Task.WhenAny(waitTask, Task.Delay(TimeSpan.FromSeconds(5)))
                                              .ConfigureAwait(false);
                    if (completed != waitTask)
                        PluginContext.Log.Warn("Таймаут очікування завершення процесу JSON-драйвера.");

                    PluginContext.Log.Info("Процес JSON-драйвера завершено");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Помилка при зупинці процесу JSON-драйвера: " + ex.Message);
            }
            finally
            {
                // Cleared even when the kill fails or times out; the process handle is released.
                _isRunning = false;
                jsonDriverProcess.Dispose();
            }
        }

        private string BuildArguments()
        {
            // Example: usb with Address "auto" gives no arguments, usb with "abc" gives -p "abc",
            // and eth with "abc" gives -ip "abc" -wsp 3000.
            switch (Settings.Instance.Mode)
            {
                case "usb":
                    // The comparison is exact and case-sensitive on the already trimmed address.
                    if (Settings.Instance.Address == "auto") return "";
                    return "-p " + QuoteArgument(Settings.Instance.Address);
                case "eth":
                    return $"-ip {QuoteArgument(Settings.Instance.Address)} -wsp {WebSocketPort}";
                default:
                    return "";
            }
        }

        private static string QuoteArgument(string value)
        {
            // Embedded double quotes are removed rather than escaped before wrapping: a"b becomes
            // "ab", and null becomes an empty quoted pair.
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        private void KillOrphanedProcesses()
        {
            try
            {
                // Other processes are matched by the executable's file name without its extension,
                // e.g. genericDriverJsonUSB.
                string procName = System.IO.Path.GetFileNameWithoutExtension(exePath);
                if (string.IsNullOrEmpty(procName)) return;

                foreach (var p in Process.GetProcessesByName(procName))
                {
                    // Skips only a live process this instance still holds. Each kill is tried
                    // separately and waits up to two seconds, so one failure does not stop the
                    // rest.
                    if (jsonDriverProcess is not null && !IsProcessExited(jsonDriverProcess) && p.Id == jsonDriverProcess.Id)
                        continue;

                    try
                    {
                        PluginContext.Log.Warn($"Знайдено осиротілий процес {procName} (PID {p.Id}), завершуємо.");
                        p.Kill();
                        p.WaitForExit(2000);
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"Не вдалося завершити осиротілий процес {p.Id}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Помилка пошуку осиротілих процесів: " + ex.Message);
            }
        }

        private static async Task WaitForPortFreeAsync(int port, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            // Polls every 200 ms until the timeout. If the port stays busy, it only logs a warning
            // and returns, so the start goes ahead.
            while (sw.Elapsed < timeout)
            {
                if (IsPortFree(port)) return;
                await Task.Delay(200, cancellationToken).ConfigureAwait(false);
            }
            PluginContext.Log.Warn($"Порт {port} досі зайнятий після очікування {timeout.TotalSeconds}с, пробуємо запуск попри це.");
        }

        private static bool IsPortFree(int port)
        {
            try
            {
                // Binding a listener on all interfaces is the probe: a SocketException means the
                // port is taken, while other exceptions pass to the caller.
                var listener = new TcpListener(System.Net.IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Blocks on the stop and swallows any error, then disposes the lock, after which
            // StartAsync and StopAsync can no longer be used.
            try { StopAsync().GetAwaiter().GetResult(); } catch { }
            _lifecycleLock.Dispose();
        }
    }
}
