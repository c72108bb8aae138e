/*
 * Runs the WPF application's start and end. It allows only one instance, logs unhandled exceptions
 * to files, builds the service container and supervises a Node.js "server.js" sidecar. The sidecar
 * is either launched on a free loopback port with a random token, or skipped in favour of an
 * existing loopback WebSocket URL taken from an environment variable. Launched sidecars pipe
 * stdout and stderr into sidecar.log and record their PID in a file, so a leftover process from an
 * earlier run can be killed at the next start. When the sidecar exits it is restarted after two
 * seconds, unless the app is exiting or the restart budget is used up.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using FenroDex.Services;
using FenroDex.ViewModels;

namespace FenroDex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Assigned once in OnStartup; it stays null until BuildServiceProvider runs, so nothing
        /// may read it earlier.
        /// </summary>
        public static IServiceProvider Services { get; private set; } = null!;
        /// <summary>
        /// Starts at the first candidate port and is replaced by whatever PickFreeSidecarPort
        /// finds; the attach path leaves it unchanged.
        /// </summary>
        public static int SidecarPort { get; private set; } = 17071;

        /// <summary>
        /// The spawned node process. It is null before the first launch, in attach mode, after
        /// StopSidecar, and between a crash and its restart.
        /// </summary>
        private Process? _sidecarProcess;
        /// <summary>
        /// Volatile because OnExit writes it on the UI thread while OnSidecarExited reads it on
        /// thread-pool threads.
        /// </summary>
        private volatile bool _isShuttingDown;
        /// <summary>
        /// Counts sidecar exits over the whole app lifetime and is never reset. Exits one to five
        /// each trigger a restart; the sixth only shows a message.
        /// </summary>
        private int _sidecarRestartCount;
        /// <summary>
        /// Serializes writes from the stdout and stderr callbacks, which arrive on pool threads,
        /// against disposal of the writer in OnSidecarExited.
        /// </summary>
        private readonly object _sidecarLogLock = new();
        /// <summary>
        /// Shared by both output callbacks. Recreated on every launch and disposed on stop, restart
        /// or launch failure.
        /// </summary>
        private System.IO.StreamWriter? _sidecarLogWriter;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Single-instance guard: show "already open" and exit quietly.
            s_singleInstance = new System.Threading.Mutex(
                initiallyOwned: false,
                "Local\\FenroDexV4.SingleInstance");
            bool isOwner;
            try
            {
                // Waits up to 20 seconds, so an instance that is still closing can release the
                // mutex before this one gives up.
                isOwner = s_singleInstance.WaitOne(TimeSpan.FromSeconds(20));
            }
            catch (System.Threading.AbandonedMutexException)
            {
                isOwner = true; // previous instance crashed without releasing — reclaim it
            }
            if (!isOwner)
            {
                MessageBox.Show(
                    "FenroDex is already running.\n\nClose the other window first (check the system tray and Task Manager if you can't see it).",
                    "FenroDex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Environment.Exit ends the process at once, so OnExit and the rest of startup
                // never run; the return only satisfies control flow.
                Environment.Exit(0);
                return;
            }

            // Closing the main window ends the app even if other windows are still open, which
            // leads to OnExit and the sidecar stop.
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            // The returned flag is kept in a static field and read later through
            // TikTokProfileResetAtStartup. It runs before any service exists.
            _pendingTikTokProfileDeleted = TikTokSessionService.TryDeleteMarkedProfileAtStartup();

            // Set up exception handlers
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // This handler only logs; the runtime still terminates the process for these
            // exceptions.
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // Set up dependency injection
            var services = new ServiceCollection();

            // Core services
            services.AddSingleton(Dispatcher);
            // Each singleton is created lazily on its first resolution and then shared.
            services.AddSingleton<LocalSettingsService>();
            services.AddSingleton<SecureSecretsService>();
            services.AddSingleton<AppEventBus>();
            services.AddSingleton<DebugLogService>();
            services.AddSingleton<MainViewModel>();

            // The container is built before the sidecar starts, so service construction never
            // waits on the connector.
            Services = services.BuildServiceProvider();

            // Start embedded Node.js sidecar
            StartSidecar();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Must be set before StopSidecar, because killing the process raises Exited, and
            // OnSidecarExited checks this flag to avoid scheduling a restart.
            _isShuttingDown = true;
            StopSidecar();

            // Disposing the provider disposes the IDisposable singletons it created.
            if (Services is IDisposable disposable)
                disposable.Dispose();

            try
            {
                // ReleaseMutex throws if the calling thread does not own the mutex, for example
                // when ownership was never gained. The catch absorbs that.
                s_singleInstance?.ReleaseMutex();
            }
            catch
            {
                // best-effort
            }

            base.OnExit(e);
        }

        /// <summary>
        /// Appends the reason to forced-exit.log, stops the sidecar and kills the process.
        /// Environment.Exit skips OnExit, so the mutex is never released here; the operating system
        /// abandons it, and the next start reclaims it through AbandonedMutexException.
        /// </summary>
        public static void ForceExit(string reason)
        {
            try
            {
                // Same logs folder as LogCrash, under LocalApplicationData\FenroDex.
                var logPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FenroDex",
                    "logs");
                System.IO.Directory.CreateDirectory(logPath);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(logPath, "forced-exit.log"),
                    $"[{DateTime.Now:O}] {reason}{Environment.NewLine}");
            }
            catch
            {
                // best-effort
            }

            try
            {
                (Current as App)?.StopSidecar();
            }
            catch
            {
                // best-effort
            }

            Environment.Exit(0);
        }

        private void OnDispatcherUnhandledException(
            object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // The crash is logged before the dialog, so the record exists even if showing the
            // dialog fails.
            LogCrash("DispatcherUnhandled", e.Exception);

            // Prevent app from crashing on unhandled exceptions in the dispatcher
            e.Handled = true;

            // Show user-friendly error message if not shutting down
            if (!_isShuttingDown)
            {
                // No dialog is shown during shutdown, so a late exception cannot block closing
                // behind a modal box.
                MessageBox.Show(
                    $"An unexpected error occurred:\n{e.Exception.Message}\n\nThe app will continue running. Check logs for details.",
                    "FenroDex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject can be a non-Exception object thrown from other languages; those are
            // not logged.
            if (e.ExceptionObject is Exception ex)
            {
                LogCrash("DomainUnhandled", ex);
            }
        }

        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            LogCrash("UnobservedTask", e.Exception);
            e.SetObserved(); // Prevent the exception from propagating to the finalizer thread
        }

        /// <summary>
        /// Each crash gets its own file named to the second. Two crashes within one second resolve
        /// to the same name, and the later WriteAllText replaces the earlier file.
        /// </summary>
        private static void LogCrash(string source, Exception ex)
        {
            try
            {
                var logPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FenroDex",
                    "logs");
                System.IO.Directory.CreateDirectory(logPath);
                var filePath = System.IO.Path.Combine(logPath, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.log");
                System.IO.File.WriteAllText(
                    filePath,
                    $"[{source}] {DateTime.Now:O}\n{ex}\n");
            }
            catch
            {
                // If we can't write the log, just continue without crashing
            }
        }

        private void StartSidecar()
        {
            EnsureSidecarPidPath();
            // Kills any node process recorded by a previous run and clears the PID file before a
            // new one is written. On a restart the file holds the dead process's ID and is simply
            // removed.
            TryKillRecordedSidecar();

            // Prevents a second launch while the current sidecar is still alive.
            if (_sidecarProcess is { HasExited: false })
                return;

            // Optional: attach to an already-running loopback WebSocket sidecar instead of spawning one.
            string? attachRaw = Environment.GetEnvironmentVariable("FENRODEX_ATTACH_SIDECAR");
            // Attach mode needs an absolute ws or wss URI with a loopback host; anything else
            // falls through to spawning. The attached sidecar receives no token, so SidecarToken
            // is cleared.
            if (!string.IsNullOrWhiteSpace(attachRaw) && Uri.TryCreate(attachRaw.Trim(), UriKind.Absolute, out var attachUri))
            {
                if (attachUri.Scheme == "ws" || attachUri.Scheme == "wss")
                {
                    if (attachUri.IsLoopback)
                    {
                        SidecarAttachUrl = attachRaw.Trim();
                        SidecarToken = null;
                        return;
                    }
                }
            }

            // The port is chosen by probing; an occupied range disables the connector for this
            // run.
            int port = PickFreeSidecarPort();
            if (port <= 0)
            {
                MessageBox.Show("No free local port for the connector (tried 17071-17080).", "FenroDex", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SidecarPort = port;
            // The token is created once per app run and reused on restarts, so clients holding it
            // stay valid. Its 24 random bytes become 48 uppercase hex characters.
            if (SidecarToken == null)
                SidecarToken = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));

            var baseDir = AppContext.BaseDirectory;
            var devLayout = IsDevBuildLayout(baseDir);

            // Resolve sidecar directory
            var sidecarDir = ResolveSidecarDir(baseDir, devLayout);
            if (sidecarDir == null)
            {
                MessageBox.Show(
                    "Connector folder not found.\n\nExpected: FenroDexConnectorV2 next to FenroDex.exe. Please reinstall.",
                    "FenroDex", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var nodeExe = ResolveNodeExe(baseDir, sidecarDir, devLayout);
            if (nodeExe == null)
            {
                MessageBox.Show(
                    "The connector runtime (node.exe) is missing from the FenroDexConnectorV2 folder.\n\nPlease reinstall FenroDex.",
                    "FenroDex", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // UseShellExecute must be false for stream redirection and for a custom Environment to
            // take effect.
            var startInfo = new ProcessStartInfo
            {
                FileName = nodeExe,
                Arguments = "server.js",
                WorkingDirectory = sidecarDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };

            // Replaces the child's inherited environment with the filtered set plus the port and
            // token.
            ApplySidecarEnvironment(startInfo, SidecarPort, SidecarToken);

            try
            {
                // Create sidecar logger (appends to sidecar.log in app data)
                var logPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FenroDex",
                    "sidecar.log");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath)!);
                // Append mode keeps earlier runs' output. FileShare.ReadWrite lets the log be
                // opened elsewhere while node writes to it, and AutoFlush puts each line on disk
                // as it arrives.
                var logStream = new System.IO.FileStream(
                    logPath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                _sidecarLogWriter = new System.IO.StreamWriter(logStream) { AutoFlush = true };

                // The writer exists before the process starts, so the callbacks have a target from
                // the first line.
                _sidecarProcess = Process.Start(startInfo);
                if (_sidecarProcess is null)
                {
                    MessageBox.Show("Failed to start connector.", "FenroDex", MessageBoxButton.OK, MessageBoxImage.Warning);
                    _sidecarLogWriter?.Dispose();
                    _sidecarLogWriter = null;
                    return;
                }
                // Recorded right after a successful start, so a later run can kill this process if
                // the app dies without StopSidecar.
                TryWriteSidecarPid(_sidecarProcess);

                // Hook async event handlers for real-time log streaming
                _sidecarProcess.OutputDataReceived += (_, args) =>
                {
                    if (args.Data != null)
                    {
                        lock (_sidecarLogLock)
                        {
                            _sidecarLogWriter?.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {args.Data}");
                        }
                    }
                };

                _sidecarProcess.ErrorDataReceived += (_, args) =>
                {
                    if (args.Data != null)
                    {
                        lock (_sidecarLogLock)
                        {
                            _sidecarLogWriter?.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {args.Data}");
                        }
                    }
                };

                // Reading starts only after both handlers are attached, so no early lines are
                // lost.
                _sidecarProcess.BeginOutputReadLine();
                _sidecarProcess.BeginErrorReadLine();

                // Exited is raised only when EnableRaisingEvents is true.
                _sidecarProcess.EnableRaisingEvents = true;
                _sidecarProcess.Exited += OnSidecarExited;
            }
            catch (Exception ex)
            {
                // Any failure after the writer was created undoes both the process and the writer,
                // leaving the fields null for the next attempt.
                _sidecarProcess?.Dispose();
                _sidecarProcess = null;
                _sidecarLogWriter?.Dispose();
                _sidecarLogWriter = null;
                MessageBox.Show("Failed to start connector: " + ex.Message, "FenroDex", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. As an async void handler, any escaping exception would
        /// crash the process, hence the catch-all around the body.
        /// </summary>
        private async void OnSidecarExited(object? sender, EventArgs e)
        {
            try
            {
                if (_isShuttingDown)
                    return;

                // Guard against restart loop — only retry a few times
                if (System.Threading.Interlocked.Increment(ref _sidecarRestartCount) > 5)
                {
                    // Invoke marshals the dialog onto the UI thread.
                    Dispatcher.Invoke(() => MessageBox.Show(
                        "Connector has crashed repeatedly. Check sidecar log for details.",
                        "FenroDex", MessageBoxButton.OK, MessageBoxImage.Warning));
                    return;
                }

                // After the two-second pause the shutdown flag is checked again, because OnExit
                // may have run during the delay.
                await Task.Delay(2000).ConfigureAwait(false);
                if (_isShuttingDown)
                    return;

                // Dispose old process and log writer
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        _sidecarProcess?.Dispose();
                        _sidecarProcess = null;
                        lock (_sidecarLogLock)
                        {
                            _sidecarLogWriter?.Dispose();
                            _sidecarLogWriter = null;
                        }
                    }
                    catch { /* process may have already exited */ }

                    StartSidecar();
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Probes ports 17071 through 17080, ten in all, and returns the first one that binds. For
        /// example, with 17071 and 17072 taken it returns 17073; with all ten taken it returns -1.
        /// </summary>
        private static int PickFreeSidecarPort()
        {
            for (int p = 17071; p < 17081; p++)
            {
                if (CanBindLoopback(p))
                    return p;
            }
            return -1;
        }

        private static bool CanBindLoopback(int port)
        {
            System.Net.Sockets.TcpListener? l = null;
            try
            {
                l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                // Exclusive use stops a port that another socket shares from counting as free.
                l.ExclusiveAddressUse = true;
                l.Start();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Stopping the listener frees the port again so node can bind it.
                try { l?.Stop(); } catch { /* port released when socket closes */ }
            }
        }

        /// <summary>
        /// Backslashes are compared after converting slashes. For example, C:\w\App\bin\Debug\t\
        /// counts as a dev layout, while an install folder without bin\Debug or bin\Release does
        /// not.
        /// </summary>
        private static bool IsDevBuildLayout(string baseDir) =>
            baseDir.Replace('/', '\\').Contains("\\bin\\Debug\\", StringComparison.OrdinalIgnoreCase) ||
            baseDir.Replace('/', '\\').Contains("\\bin\\Release\\", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Looks for the connector next to the exe first. Only in a dev layout does it look four
        /// levels up. From C:\w\App\bin\Debug\t\ that gives C:\w, and then
        /// C:\w\FenroDexConnectorV2.
        /// </summary>
        private static string? ResolveSidecarDir(string baseDir, bool isDevLayout)
        {
            var candidate = System.IO.Path.Combine(baseDir, "FenroDexConnectorV2");
            if (System.IO.Directory.Exists(candidate))
                return candidate;
            if (!isDevLayout)
                return null;

            var devRoot = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(baseDir, "..", "..", "..", ".."));
            // Stops if climbing up lands on a drive root such as C:\, so the search never looks at
            // the top of a drive.
            if (string.Equals(System.IO.Path.GetPathRoot(devRoot), devRoot, StringComparison.OrdinalIgnoreCase))
                return null;

            var sibling = System.IO.Path.Combine(devRoot, "FenroDexConnectorV2");
            return System.IO.Directory.Exists(sibling) ? sibling : null;
        }

        /// <summary>
        /// Prefers node.exe inside the connector folder. In a dev layout it falls back to node.exe
        /// in the dev root, then to the bare name "node", which the process start looks up on PATH;
        /// installed layouts return null instead.
        /// </summary>
        private static string? ResolveNodeExe(string baseDir, string sidecarDir, bool isDevLayout)
        {
            var beside = System.IO.Path.Combine(sidecarDir, "node.exe");
            if (System.IO.File.Exists(beside))
                return beside;
            if (!isDevLayout)
                return null;

            var devRoot = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(baseDir, "..", "..", "..", ".."));
            var devNode = System.IO.Path.Combine(devRoot, "node.exe");
            return System.IO.File.Exists(devNode) ? devNode : "node";
        }

        /// <summary>
        /// Only these names, compared case-insensitively, pass into the sidecar's environment,
        /// along with any name starting with FENRODEX_.
        /// </summary>
        private static readonly string[] SidecarEnvAllowlist =
        [
            "PATH", "PATHEXT", "SYSTEMROOT", "WINDIR", "SYSTEMDRIVE", "COMSPEC",
            "TEMP", "TMP", "USERPROFILE", "HOMEDRIVE", "HOMEPATH", "APPDATA", "LOCALAPPDATA",
            "PROCESSOR_ARCHITECTURE", "NUMBER_OF_PROCESSORS", "PROGRAMDATA", "USERNAME"
        ];

        private static void ApplySidecarEnvironment(ProcessStartInfo startInfo, int port, string? token)
        {
            var inherited = Environment.GetEnvironmentVariables();
            var env = startInfo.Environment;
            // ProcessStartInfo.Environment starts as a copy of this process's variables, so it is
            // cleared first and refilled only with allowed entries. For example, FENRODEX_DEBUG
            // passes, JAVA_HOME is dropped.
            env.Clear();
            foreach (System.Collections.DictionaryEntry entry in inherited)
            {
                var key = entry.Key?.ToString();
                var value = entry.Value?.ToString();
                if (string.IsNullOrEmpty(key) || value is null)
                    continue;

                var allow = key.StartsWith("FENRODEX_", StringComparison.OrdinalIgnoreCase);
                if (!allow)
                {
                    foreach (var a in SidecarEnvAllowlist)
                    {
                        if (string.Equals(a, key, StringComparison.OrdinalIgnoreCase))
                        {
                            allow = true;
                            break;
                        }
                    }
                }

                if (allow)
                    env[key] = value;
            }

            env["FENRODEX_PORT"] = port.ToString();
            // An empty or null token removes the variable, so an inherited FENRODEX_TOKEN cannot
            // reach the child in its place.
            if (!string.IsNullOrEmpty(token))
                env["FENRODEX_TOKEN"] = token;
            else
                env.Remove("FENRODEX_TOKEN");
            // Set on every launch whatever the parent environment holds.
            env["WS_NO_BUFFER_UTIL"] = "1";
            env["WS_NO_UTF_8_VALIDATE"] = "1";
        }

        /// <summary>
        /// Kill(true) ends node and any processes it spawned. The Exited event this raises is
        /// ignored by OnSidecarExited once _isShuttingDown is set. The finally block clears the
        /// fields and the PID file even when Kill throws.
        /// </summary>
        private void StopSidecar()
        {
            if (_sidecarProcess is null)
                return;

            try
            {
                if (!_sidecarProcess.HasExited)
                    _sidecarProcess.Kill(true);
            }
            catch
            {
                // Ignore errors during shutdown
            }
            finally
            {
                _sidecarProcess.Dispose();
                _sidecarProcess = null;
                _sidecarLogWriter?.Dispose();
                _sidecarLogWriter = null;
                TryDeleteSidecarPid();
            }
        }

        private void EnsureSidecarPidPath()
        {
            // The path is computed once per app run; later launches reuse it.
            if (!string.IsNullOrWhiteSpace(_sidecarPidPath))
                return;

            var root = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenroDex");
            System.IO.Directory.CreateDirectory(root);
            _sidecarPidPath = System.IO.Path.Combine(root, "sidecar.pid");
        }

        /// <summary>
        /// PIDs can be reused, so only a live process whose name starts with "node" is killed; any
        /// other process under that ID is left alone. GetProcessById throws for an ID that is not
        /// running, which the catch absorbs. The finally block removes the PID file on every path.
        /// </summary>
        private void TryKillRecordedSidecar()
        {
            if (string.IsNullOrWhiteSpace(_sidecarPidPath) || !System.IO.File.Exists(_sidecarPidPath))
                return;

            try
            {
                var raw = System.IO.File.ReadAllText(_sidecarPidPath).Trim();
                if (!int.TryParse(raw, out int pid))
                {
                    TryDeleteSidecarPid();
                    return;
                }

                using var proc = Process.GetProcessById(pid);
                if (proc.HasExited)
                {
                    TryDeleteSidecarPid();
                    return;
                }

                var name = proc.ProcessName ?? string.Empty;
                if (!name.Equals("node", StringComparison.OrdinalIgnoreCase) &&
                    !name.StartsWith("node", StringComparison.OrdinalIgnoreCase))
                {
                    TryDeleteSidecarPid();
                    return;
                }

                proc.Kill(entireProcessTree: true);
            }
            catch
            {
                // stale pid or process already exiting
            }
            finally
            {
                TryDeleteSidecarPid();
            }
        }

        /// <summary>
        /// Overwrites any earlier content, so the file only ever holds the latest sidecar's PID.
        /// </summary>
        private void TryWriteSidecarPid(Process process)
        {
            if (string.IsNullOrWhiteSpace(_sidecarPidPath))
                return;
            try
            {
                System.IO.File.WriteAllText(_sidecarPidPath, process.Id.ToString());
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Missing files and delete errors are both ignored, so this can be called from any cleanup
        /// path.
        /// </summary>
        private void TryDeleteSidecarPid()
        {
            if (string.IsNullOrWhiteSpace(_sidecarPidPath))
                return;
            try
            {
                if (System.IO.File.Exists(_sidecarPidPath))
                    System.IO.File.Delete(_sidecarPidPath);
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Fixed after OnStartup runs; false until then.
        /// </summary>
        public static bool TikTokProfileResetAtStartup => _pendingTikTokProfileDeleted;
        private static bool _pendingTikTokProfileDeleted;

        /// <summary>
        /// Null until the first spawn and cleared in attach mode. Otherwise it holds the token
        /// handed to the sidecar as FENRODEX_TOKEN.
        /// </summary>
        public static string? SidecarToken { get; private set; }
        /// <summary>
        /// Set only on the attach path and never cleared in this class.
        /// </summary>
        public static string? SidecarAttachUrl { get; private set; }
        /// <summary>
        /// Null until EnsureSidecarPidPath runs, and every PID-file helper returns early while it
        /// is unset.
        /// </summary>
        private string? _sidecarPidPath;
        /// <summary>
        /// Held in a static field so it lives as long as the process. The Local\ prefix scopes the
        /// name to the current user session.
        /// </summary>
        private static System.Threading.Mutex? s_singleInstance;
    }
}
