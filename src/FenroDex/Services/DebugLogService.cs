/*
 * Collects timestamped log lines from any thread into a bounded queue, and one background thread
 * writes them to a dated file under the local application data folder. Log and Log(category)
 * record only while IsEnabled is true, and LogAlways ignores that flag. All of them stop once
 * Dispose has run. Dispose ends the queue so the writer thread can drain what is left and exit.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace FenroDex.Services
{
    /// <summary>Lightweight debug logger with async file output.</summary>
    public sealed class DebugLogService : IDisposable
    {
        private static readonly string LogFolder =
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenroDex", "logs");

        /// <summary>
        /// The queue holds at most 5000 lines, and TryAdd returns false instead of blocking when it
        /// is full, so extra lines are dropped without notice and callers never stall.
        /// </summary>
        private readonly BlockingCollection<string> _queue = new(5000);
        private readonly Thread _writerThread;
        private StreamWriter? _writer;
        private string? _currentLogPath;
        /// <summary>
        /// Both flags are volatile because caller threads read them without locks while other
        /// threads may set them.
        /// </summary>
        private volatile bool _enabled;
        private volatile bool _disposed;

        public DebugLogService()
        {
            // As a background thread it does not keep the process alive, so lines still queued at
            // exit are lost unless Dispose runs first.
            _writerThread = new Thread(ProcessQueue) { IsBackground = true, Name = "DebugLogWriter" };
            _writerThread.Start();
        }

        public bool IsEnabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (value && !_disposed)
                {
                    // A marker line is queued each time logging is switched on, even if it was
                    // already on.
                    try { _queue.TryAdd($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] Debug logging enabled"); }
                    catch (ObjectDisposedException) { }
                }
            }
        }

        public void Log(string message)
        {
            if (!_enabled || _disposed) return;
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            try { _queue.TryAdd(line); }
            catch (ObjectDisposedException) { }
        }

        public void Log(string category, string message)
        {
            if (!_enabled || _disposed) return;
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{category}] {message}";
            try { _queue.TryAdd(line); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// This skips the IsEnabled check, so these lines are written even while debug logging is
        /// off.
        /// </summary>
        public void LogAlways(string message)
        {
            if (_disposed) return;
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            try { _queue.TryAdd(line); }
            catch (ObjectDisposedException) { }
        }

        private void EnsureLogFile()
        {
            try
            {
                Directory.CreateDirectory(LogFolder);
                var currentPath = System.IO.Path.Combine(LogFolder, $"fenrodex-{DateTime.Now:yyyy-MM-dd}.log");
                // The file name carries the date, so the first line written after midnight flushes
                // and closes the old writer and opens the new day's file in append mode.
                if (_currentLogPath != currentPath)
                {
                    _writer?.Flush();
                    _writer?.Dispose();
                    _writer = new StreamWriter(currentPath, append: true) { AutoFlush = true };
                    _currentLogPath = currentPath;
                }
            }
            catch { }
        }

        private void ProcessQueue()
        {
            try
            {
                // This loop blocks until a line arrives and ends after CompleteAdding once the
                // queue is empty; a failed write loses only that one line.
                foreach (var line in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        EnsureLogFile();
                        _writer?.WriteLine(line);
                    } catch { }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// The path is built from today's date, not from the file that is currently open.
        /// </summary>
        public string GetLogFilePath()
        {
            var fileName = $"fenrodex-{DateTime.Now:yyyy-MM-dd}.log";
            return System.IO.Path.Combine(LogFolder, fileName);
        }

        public static string GetLogFolder() => LogFolder;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _queue.CompleteAdding(); } catch (ObjectDisposedException) { }
            // The join waits at most two seconds for the queue to drain before the writer and the
            // queue are disposed.
            _writerThread.Join(2000);
            _writer?.Flush();
            _writer?.Dispose();
            _queue.Dispose();
        }
    }
}
