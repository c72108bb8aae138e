using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Extensions.DependencyInjection;
using FenroDex.ViewModels;

namespace FenroDex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // How long the window waits for the view model's shutdown before it closes anyway.
        private static readonly TimeSpan ShutdownBudget = TimeSpan.FromSeconds(15);

        private readonly MainViewModel _viewModel;
        private bool _shutdownStarted;
        private bool _shutdownDone;

        // System-wide hotkeys; the id is the index here: panic, Plinko cancel, Plinko start, Live Bait start.
        // A combo equal to one earlier in this order is a clash and is not registered.
        private static readonly string[] HotkeyProperties = { nameof(MainViewModel.PanicHotkey),
            nameof(MainViewModel.PlinkoCancelHotkey), nameof(MainViewModel.PlinkoStartHotkey), nameof(MainViewModel.FishingStartHotkey) };
        private static readonly string[] HotkeyNames = { "panic", "Plinko cancel", "Plinko start", "Live Bait start" };
        private const int WmHotkey = 0x0312;
        private const uint ModNoRepeat = 0x4000;
        private IntPtr _hwnd;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = App.Services.GetRequiredService<MainViewModel>();
            DataContext = _viewModel;
            if (_viewModel.StartMinimized) WindowState = WindowState.Minimized;
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            _hwnd = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(_hwnd).AddHook(OnHotkeyMessage);
            RegisterHotkeysFrom(0);
            _viewModel.PropertyChanged += OnHotkeyChanged;
            await _viewModel.StartupBackgroundServicesAsync();
        }

        private void OnHotkeyChanged(object? sender, PropertyChangedEventArgs e)
        {
            var id = Array.IndexOf(HotkeyProperties, e.PropertyName);
            if (id >= 0) RegisterHotkeysFrom(id);
        }

        // Registers each hotkey from the given one on from its saved combo (the later ones may clash with it) and reports it on its page.
        private void RegisterHotkeysFrom(int first)
        {
            var combos = new[] { _viewModel.PanicHotkey, _viewModel.PlinkoCancelHotkey, _viewModel.PlinkoStartHotkey, _viewModel.FishingStartHotkey };
            var keys = Array.ConvertAll(combos, ParseHotkey);
            for (var id = first; id < combos.Length; id++)
            {
                UnregisterHotKey(_hwnd, id);
                if (combos[id].Trim().Length == 0) continue;
                var clash = keys[id] is null ? -1 : Array.FindIndex(keys, 0, id, k => k == keys[id]);
                var ok = clash < 0 && keys[id] is { } key && RegisterHotKey(_hwnd, id, key.Mods | ModNoRepeat, key.Vk);
                var clashName = clash < 0 ? "" : HotkeyNames[clash];
                if (id == 0) _viewModel.ReportPanicHotkeyRegistration(ok, combos[id]);
                if (id == 1) _viewModel.ReportPlinkoHotkeyRegistration(ok, combos[id], clash == 0, announce: first == 1);
                if (id == 2) _viewModel.ReportPlinkoStartHotkeyRegistration(ok, combos[id], clashName);
                if (id == 3) _viewModel.ReportFishingHotkeyRegistration(ok, combos[id], clashName);
            }
        }

        // "Ctrl+Shift+P" as Win32 modifiers (ModifierKeys has MOD_ALT/CONTROL/SHIFT/WIN's values) and virtual key; null if it is no key gesture.
        private static (uint Mods, uint Vk)? ParseHotkey(string combo)
        {
            try
            {
                var gesture = (KeyGesture)new KeyGestureConverter().ConvertFromInvariantString(combo)!;
                return ((uint)gesture.Modifiers, (uint)KeyInterop.VirtualKeyFromKey(gesture.Key));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private IntPtr OnHotkeyMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WmHotkey)
                return IntPtr.Zero;
            switch (wParam.ToInt32())
            {
                case 0:
                    _viewModel.DisablePiShockTriggers = true;
                    _viewModel.CancelAllPlinko("Panic hotkey");
                    break;
                case 1: _viewModel.CancelAllPlinko("Cancel hotkey"); break;
                case 2: _viewModel.TogglePlinkoGame(); break;
                case 3: _viewModel.ToggleFishingGame(); break;
            }
            handled = true;
            return IntPtr.Zero;
        }

        // The first close is held back until the view model has shut its services down
        // (awaited, so the window keeps painting); then the window closes for real.
        private async void OnClosing(object? sender, CancelEventArgs e)
        {
            if (_shutdownDone)
                return;

            e.Cancel = true;
            if (_shutdownStarted)
                return;
            _shutdownStarted = true;
            IsEnabled = false;

            try
            {
                var shutdown = _viewModel.ShutdownAsync();
                if (await Task.WhenAny(shutdown, Task.Delay(ShutdownBudget)) == shutdown)
                    await shutdown;
                else
                    _viewModel.NoteShutdownTimedOut(ShutdownBudget);
            }
            catch (Exception ex)
            {
                _viewModel.NoteShutdownFailed(ex);
            }

            _viewModel.PropertyChanged -= OnHotkeyChanged;
            for (var id = 0; id < HotkeyProperties.Length; id++)
                UnregisterHotKey(_hwnd, id);
            _shutdownDone = true;
            Close();
        }
    }
}
