using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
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
            await _viewModel.StartupBackgroundServicesAsync();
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

            _shutdownDone = true;
            Close();
        }
    }
}
