using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using FenroDex.Models;
using FenroDex.Services;


namespace FenroDex.ViewModels;

public partial class MainViewModel
{
    // ==================== Gift shock pass ====================

    /// <summary>Spins the Shock Pass wheel for the viewer who used the pass.</summary>
    /// <param name="did">What was actually done — 'spin of …'.</param>
    /// <returns>The reason it failed, or null when it worked.</returns>
    private string FireShockPassSpin(ShockPassGrant grant, string username, ShockPassCommand command, out string did)
    {
        did = string.Empty;

        string wheelName = WheelNameById(1);
        if (!WheelIsOn(1))
        {
            return wheelName + " is switched off";
        }

        // A result of 0 or below means no spin was queued.
        int enq = TriggerWheelById(1, username + " (Shock Pass)", 1, false, null, null, false, false, true, false);
        if (enq <= 0)
        {
            return wheelName + " couldn't take another spin (its queue is full)";
        }
        did = "spin of " + wheelName;
        return null;
    }

    /// <summary>Runs the Shock Pass TENS preset for the viewer who used the pass, at the level and length the
    /// command named when it named them (the engine still holds it to the TENS caps).</summary>
    /// <param name="did">What was actually done — 'TENS …'.</param>
    /// <returns>The reason it failed, or null when it worked.</returns>
    private string? FireShockPassTens(ShockPassGrant grant, string username, ShockPassCommand command, out string did)
    {
        did = string.Empty;

        // The checks run in this order, and the first one that fails is the reason the viewer is
        // given.
        if (!TensEnabled || !CanTens)
        {
            return "the TENS is switched off";
        }
        if (DisablePiShockTriggers)
        {
            return "device triggers are disabled";
        }
        if (!TensArmed || !TensIsConnected)
        {
            return "the TENS isn't armed and connected";
        }
        if (TensElectrodeDetached)
        {
            return "the TENS electrode is detached";
        }
        TensPreset? preset = ShockPassTensPreset();
        if (preset == null)
        {
            return "no TENS preset is set up";
        }
        if (command.Intensity.HasValue || command.DurationSeconds.HasValue)
        {
            // A copy, so a command's own level or length never changes the stored preset.
            preset = preset.Clone();
            if (command.Intensity is int level)
            {
                preset.TargetIntensity = level;
            }
            if (command.DurationSeconds is double seconds)
            {
                preset.DurationSeconds = seconds;
            }
        }
        if (_tensEngine is null || !_tensEngine.TryEnqueue(preset, "Shock Pass from " + username, TensGiftStillAllowed))
        {
            return "the TENS is shutting down";
        }
        RefreshTensActivityText();
        // Shows the level that will actually run. For example, a target of 40 with a cap of 25
        // shows v25, and 2.5 seconds shows as "2.5s" while 3 shows as "3s".
        did = $"TENS {preset.Name} (v{Math.Min(preset.TargetIntensity, TensCapFor(preset.Program))} · {preset.DurationSeconds:0.#}s)";
        return null;
    }

    private void DenyShockPass(ShockPassGrant grant, string username, string reason)
    {
        DebugLog("[ShockPass] Denied @" + username + ": " + reason);
        // Denials always go to the debug log. The status bar and the page log get them only when
        // announcing is on.
        if (!ShockPassAnnounceDenials)
        {
            return;
        }
        StatusMessage = "🎟️ @" + username + " blocked — " + reason + ".";
        LogShockPass("@" + username + " blocked — " + reason);
    }

    public System.Collections.ObjectModel.ObservableCollection<string> ShockPassLog { get; } = new();

    /// <summary>The log at the bottom of the Gift Shock Pass page — newest first, at most 200 lines.</summary>
    private void LogShockPass(string line)
    {
        // Newest lines go in at the top, and the oldest are cut from the bottom past 200.
        ShockPassLog.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + line);
        while (ShockPassLog.Count > 200)
        {
            ShockPassLog.RemoveAt(ShockPassLog.Count - 1);
        }
    }

    /// <summary>
    /// The TENS preset a ramp lands on — the one the user picked on the Gift Shock Pass page. Falls back to
    /// the first enabled combination pattern, then to any enabled preset.
    /// </summary>
    private TensPreset ShockPassTensPreset()
    {
        // An empty id skips the lookup for the picked preset. The result is null when no preset is
        // enabled.
        TensPreset preset = _shockPassTensPresetId.Length > 0
            ? TensPresets.FirstOrDefault(p => p.IsEnabled && p.Id == _shockPassTensPresetId)
            : null;
        return preset ??
               TensPresets.FirstOrDefault(p => p.IsEnabled && p.Program == JumperProgram.Combination) ??
               TensPresets.FirstOrDefault(p => p.IsEnabled);
    }

    // ==================== Sound alerts ====================

    private readonly MyInstantsClient _myInstants = new();

    public System.Collections.ObjectModel.ObservableCollection<SoundAlertRule> SoundAlerts { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<MyInstantsSound> SoundSearchResults { get; } = new();

    /// <summary>The alert rules as the gift path reads them — replaced whenever the list changes.</summary>
    private SoundAlertRule[] _soundAlertSnapshot = Array.Empty<SoundAlertRule>();

    private bool _soundAlertsEnabled = true;
    private bool _soundAlertsSimultaneous;
    private int _soundAlertsMaxQueue = 10;
    private int _soundAlertsMasterVolume = 100;
    private GiftCatalogItem? _selectedAddSoundGift;
    private SoundAlertRule? _selectedSoundAlert;
    private string _addSoundGiftText = string.Empty;

    // The sound library: which list is showing, the page it is on, and the request in flight.
    private string _soundSearchText = string.Empty;
    private string _soundSearchStatus = string.Empty;
    private bool _soundSearchHasMore;
    private bool _soundBusy;
    private SoundBrowseSource? _selectedSoundBrowseSource;
    private SoundRegion? _selectedSoundRegion;
    private string _soundListKey = string.Empty;
    private string _soundSearchQuery = string.Empty;
    private int _soundSearchPage;
    private CancellationTokenSource? _soundSearchCts;
    private MyInstantsSound? _previewing;
    private MediaPlayer? _previewPlayer;

    // Alerts played one after another (overlap off) go through this queue.
    private readonly JobQueue _soundAlertQueue = new();
    private bool _soundQueueStarted;

    /// <summary>Bumped by "Stop all sounds": queued alerts from before the bump are skipped.</summary>
    private int _soundAlertGeneration;

    /// <summary>Overlap-mode alerts taken but not yet handed to a player (still fetching their file).</summary>
    private int _soundAlertsStarting;

    /// <summary>Queued alerts that are playing now, with the task that ends with their sound.</summary>
    private readonly Dictionary<SoundAlertRule, Task> _activeSoundPlayers = new();

    /// <summary>What a try to start a queued alert came to.</summary>
    private static class SoundAlertQueue
    {
        public enum PlayResult
        {
            Playing,
            FileMissing,
            NoPlayer,
        }
    }

    /// <summary>
    /// Starts a queued alert on the UI thread. The same alert still playing holds it back
    /// (<see cref="SoundAlertQueue.PlayResult.NoPlayer"/>); a missing file, or a sound that could not
    /// start at all, is nothing to wait for.
    /// </summary>
    private SoundAlertQueue.PlayResult TryPlaySoundAlertNow(SoundAlertRule rule)
    {
        if (string.IsNullOrEmpty(rule.SoundPath) || !File.Exists(rule.SoundPath))
        {
            return SoundAlertQueue.PlayResult.FileMissing;
        }
        if (_activeSoundPlayers.ContainsKey(rule))
        {
            return SoundAlertQueue.PlayResult.NoPlayer;
        }
        Task done = PlayAlertAsync(rule.SoundPath, () => VolumeFor(rule), rule.SoundName);
        // A task that is already finished means the sound never started. It is reported as
        // FileMissing so the queue does not wait on a sound that isn't playing.
        if (done.IsCompleted)
        {
            return SoundAlertQueue.PlayResult.FileMissing;
        }
        _activeSoundPlayers[rule] = done;
        // The continuation may run on any thread, so the removal is posted back to the dispatcher.
        // That keeps _activeSoundPlayers touched only on the UI thread.
        done.ContinueWith(_ => _dispatcher.BeginInvoke(new Action(() =>
        {
            // Only the entry for this same task is removed. If the rule has been started again
            // since, the newer play stays tracked.
            if (_activeSoundPlayers.TryGetValue(rule, out Task? current) && ReferenceEquals(current, done))
            {
                _activeSoundPlayers.Remove(rule);
            }
        })), TaskScheduler.Default);
        return SoundAlertQueue.PlayResult.Playing;
    }

    /// <summary>Plays an alert at once, over whatever is playing (overlap mode and the Test button).
    /// Called once its file has been fetched; a file still missing is skipped.</summary>
    private void PlaySoundAlertNow(SoundAlertRule rule)
    {
        _dispatcher.BeginInvoke(new Action(() =>
        {
            // Plays without an entry in _activeSoundPlayers, so the sequential queue does not wait
            // on these sounds.
            if (string.IsNullOrEmpty(rule.SoundPath) || !File.Exists(rule.SoundPath))
            {
                DebugLog("[Sounds] no file for " + rule.SoundName + " — not played.");
                return;
            }
            _ = PlayAlertAsync(rule.SoundPath, () => VolumeFor(rule), rule.SoundName);
        }));
    }

    /// <summary>Whether the Sounds page is usable and gift sounds may play — pro only.</summary>
    public bool CanSounds => CanProFeatures;

    public bool IsSoundsPage => CurrentPage == AppPage.Sounds;

    public RelayCommand ShowSoundsCommand { get; private set; } = null!;
    public RelayCommand AddSoundAlertCommand { get; private set; } = null!;
    public RelayCommand SearchSoundsCommand { get; private set; } = null!;
    public RelayCommand LoadMoreSoundsCommand { get; private set; } = null!;
    public RelayCommand StopAllSoundsCommand { get; private set; } = null!;
    public RelayCommand<MyInstantsSound> PreviewSoundCommand { get; private set; } = null!;
    public RelayCommand<MyInstantsSound> UseSoundCommand { get; private set; } = null!;
    public RelayCommand<SoundAlertRule> TestSoundAlertCommand { get; private set; } = null!;
    public RelayCommand<SoundAlertRule> DeleteSoundAlertCommand { get; private set; } = null!;
    public RelayCommand<SoundAlertRule> UploadSoundForRuleCommand { get; private set; } = null!;
    public RelayCommand<SoundAlertRule> PickSoundForRuleCommand { get; private set; } = null!;

    public bool SoundAlertsEnabled
    {
        get => _soundAlertsEnabled;
        set { if (SetField(ref _soundAlertsEnabled, value)) SaveSoundsSoon(); }
    }

    /// <summary>
    /// With overlap on, alert sounds play over each other; with it off they go on a queue and play one
    /// after another.
    /// </summary>
    public bool SoundAlertsSimultaneous
    {
        get => _soundAlertsSimultaneous;
        set { if (SetField(ref _soundAlertsSimultaneous, value)) SaveSoundsSoon(); }
    }

    /// <summary>
    /// The cap on alerts: in overlap mode how many sounds may be playing at once (0 means no limit),
    /// otherwise the size of the queue. Clamped to [0, 500].
    /// </summary>
    public int SoundAlertsMaxQueue
    {
        get => _soundAlertsMaxQueue;
        set
        {
            // Values outside 0 to 500 are clamped, and the clamped value is what gets saved.
            if (SetField(ref _soundAlertsMaxQueue, Math.Clamp(value, 0, 500)))
            {
                SaveSoundsSoon();
            }
        }
    }

    /// <summary>The loudest a sound alert may play, 0 (muted) to 100 — scales every rule's own 0–100 volume.</summary>
    public int SoundAlertsMasterVolume
    {
        get => _soundAlertsMasterVolume;
        set
        {
            if (SetField(ref _soundAlertsMasterVolume, Math.Clamp(value, 0, 100)))
            {
                SaveSoundsSoon();
            }
        }
    }

    /// <summary>The gift the Add box is set to — pick from the dropdown or type an exact gift name.</summary>
    public GiftCatalogItem? SelectedAddSoundGift
    {
        get => _selectedAddSoundGift;
        set => SetField(ref _selectedAddSoundGift, value);
    }

    public SoundAlertRule? SelectedSoundAlert
    {
        get => _selectedSoundAlert;
        set
        {
            // Each rule's IsSelected follows this property. The old rule is cleared before the new
            // one is set, so at most one is marked.
            SoundAlertRule? previous = _selectedSoundAlert;
            if (!SetField(ref _selectedSoundAlert, value))
            {
                return;
            }
            if (previous != null)
            {
                previous.IsSelected = false;
            }
            if (value != null)
            {
                value.IsSelected = true;
            }
            OnPropertyChanged(nameof(SoundLibraryTarget));
        }
    }

    /// <summary>Which alert the sound library's "Use" button assigns to.</summary>
    public string SoundLibraryTarget
    {
        get
        {
            SoundAlertRule? target = _selectedSoundAlert;
            return target == null
                ? "Add a sound alert above (or click Choose sound on one), then press Use on a sound here."
                : "\"Use\" gives the sound to: " + (string.IsNullOrWhiteSpace(target.GiftName) ? "(gift not picked yet)" : target.GiftName);
        }
    }

    public string SoundSearchText
    {
        get => _soundSearchText;
        set => SetField(ref _soundSearchText, value ?? string.Empty);
    }

    public string SoundSearchStatus
    {
        get => _soundSearchStatus;
        set => SetField(ref _soundSearchStatus, value);
    }

    /// <summary>More pages exist — the next one is appended when the list is scrolled to the end.</summary>
    public bool SoundSearchHasMore
    {
        get => _soundSearchHasMore;
        set => SetField(ref _soundSearchHasMore, value);
    }

    public bool SoundBusy
    {
        get => _soundBusy;
        set => SetField(ref _soundBusy, value);
    }

    /// <summary>The popularity lists the page can pull sounds from.</summary>
    public IReadOnlyList<SoundBrowseSource> SoundBrowseSources => MyInstantsClient.BrowseSources;

    /// <summary>MyInstants' country boards, for the region picker on the popularity lists.</summary>
    public IReadOnlyList<SoundRegion> SoundRegions => MyInstantsClient.Regions;

    /// <summary>Picking a popularity list loads it straight away — the user asked for it.</summary>
    public SoundBrowseSource? SelectedSoundBrowseSource
    {
        get => _selectedSoundBrowseSource;
        set
        {
            // Choosing the same list again does not reload it, and null loads nothing.
            if (!SetField(ref _selectedSoundBrowseSource, value) || value == null)
            {
                return;
            }
            _ = BrowseSoundsAsync(value.Key, null, 1);
        }
    }

    /// <summary>
    /// The MyInstants board the popularity lists show. Changing it reloads the popularity list that is
    /// showing; a search or the Newest list is left as it is.
    /// </summary>
    public SoundRegion? SelectedSoundRegion
    {
        get => _selectedSoundRegion;
        set
        {
            if (!SetField(ref _selectedSoundRegion, value) || value == null)
            {
                return;
            }
            SaveSoundsSoon();
            // _soundSearchPage is above 0 only once a list has loaded. Changing the region before
            // then loads nothing.
            if (_soundSearchPage > 0 && _soundListKey != "search" && _soundListKey != "newest")
            {
                _ = BrowseSoundsAsync(_soundListKey, null, 1);
            }
        }
    }

    /// <summary>
    /// With no region picked, requests go to the "us" board.
    /// </summary>
    private string SoundRegionCode => _selectedSoundRegion?.Code ?? "us";

    /// <summary>
    /// The board THIS Windows account is in, when nothing has been chosen yet — a fresh install is the
    /// streamer's own country, not the United States.
    /// </summary>
    private static SoundRegion DefaultSoundRegion(string? saved)
    {
        // A saved region is used as it is, lower-cased. Only a region read from Windows gets the
        // "uk" to "gb" mapping below.
        string? want = string.IsNullOrWhiteSpace(saved) ? null : saved.Trim().ToLowerInvariant();
        if (want == null)
        {
            try
            {
                want = RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLowerInvariant();
            }
            catch
            {
                // No region from Windows — the US board below is used instead.
            }
            if (want == "uk")
            {
                want = "gb";
            }
        }
        // Anything that is not one of the known boards falls back to "us". This includes no region
        // at all.
        return MyInstantsClient.Regions.FirstOrDefault(region => region.Code == want) ??
               MyInstantsClient.Regions.First(region => region.Code == "us");
    }

    /// <summary>Opening the Sounds page loads the current popularity list once, so there is something to search through.</summary>
    private void OnSoundsPageOpened()
    {
        // Loads only when the list is empty and nothing is loading, so returning to the page keeps
        // what was there.
        if (SoundSearchResults.Count > 0 || SoundBusy)
        {
            return;
        }
        if (_selectedSoundBrowseSource == null)
        {
            // Setting the property loads the list through its setter.
            SelectedSoundBrowseSource = MyInstantsClient.BrowseSources[0];
        }
        else
        {
            _ = BrowseSoundsAsync(_selectedSoundBrowseSource.Key, null, 1);
        }
    }

    /// <summary>Called when the list's scroller reaches the end — pull the next page.</summary>
    public void LoadMoreSoundsIfAny()
    {
        if (SoundBusy || !SoundSearchHasMore)
        {
            return;
        }
        // Same list and query, next page; the results are appended.
        _ = BrowseSoundsAsync(_soundListKey, _soundSearchQuery, _soundSearchPage + 1);
    }

    private void InitializeSounds()
    {
        ShowSoundsCommand = new RelayCommand(() => NavigateGated(AppPage.Sounds, CanSounds, "Sounds"));
        AddSoundAlertCommand = new RelayCommand(AddSoundAlert);
        SearchSoundsCommand = new RelayCommand(() =>
        {
            string query = SoundSearchText.Trim();
            if (query.Length > 0)
            {
                _ = BrowseSoundsAsync("search", query, 1);
            }
            else if (_selectedSoundBrowseSource != null)
            {
                _ = BrowseSoundsAsync(_selectedSoundBrowseSource.Key, null, 1);
            }
            else
            {
                SelectedSoundBrowseSource = MyInstantsClient.BrowseSources[0];
            }
        });
        LoadMoreSoundsCommand = new RelayCommand(LoadMoreSoundsIfAny);
        StopAllSoundsCommand = new RelayCommand(StopAllSoundAlerts);
        PreviewSoundCommand = new RelayCommand<MyInstantsSound>(PreviewSound);
        UseSoundCommand = new RelayCommand<MyInstantsSound>(s => _ = UseLibrarySoundAsync(s));
        TestSoundAlertCommand = new RelayCommand<SoundAlertRule>(rule =>
        {
            if (rule != null)
            {
                TestSoundAlert(rule);
            }
        });
        DeleteSoundAlertCommand = new RelayCommand<SoundAlertRule>(rule =>
        {
            if (rule == null)
            {
                return;
            }
            // The selection is cleared first, so "Use" never points at a rule no longer in the
            // list.
            if (SelectedSoundAlert == rule)
            {
                SelectedSoundAlert = null;
            }
            SoundAlerts.Remove(rule);
        });
        UploadSoundForRuleCommand = new RelayCommand<SoundAlertRule>(rule =>
        {
            if (rule != null)
            {
                UploadSoundFor(rule);
            }
        });
        PickSoundForRuleCommand = new RelayCommand<SoundAlertRule>(rule =>
        {
            if (rule == null)
            {
                return;
            }
            SelectedSoundAlert = rule;
            StatusMessage = "🔊 Pick a sound in the library below — \"Use\" gives it to " + rule.GiftName + ".";
        });

        // Any change to the alert list — added, removed, cleared, reordered — is the same as changing a rule,
        // and rule-level changes are caught by OnSoundAlertChanged as they happen.
        SoundAlerts.CollectionChanged += (_, args) =>
        {
            // Rules added to the list are watched for edits, and rules removed from it stop being
            // watched.
            if (args.NewItems != null)
            {
                foreach (SoundAlertRule rule in args.NewItems)
                {
                    rule.PropertyChanged += OnSoundAlertChanged;
                }
            }
            if (args.OldItems != null)
            {
                foreach (SoundAlertRule rule in args.OldItems)
                {
                    rule.PropertyChanged -= OnSoundAlertChanged;
                }
            }
            // A fresh array on every change, so the gift path can read _soundAlertSnapshot without
            // a lock.
            _soundAlertSnapshot = SoundAlerts.ToArray();
            SaveSoundsSoon();
        };
    }

    private void OnSoundAlertChanged(object? sender, PropertyChangedEventArgs e)
    {
        // IsSelected / Summary / HasSound aren't saved settings.
        if (e.PropertyName is nameof(SoundAlertRule.IsSelected) or nameof(SoundAlertRule.Summary) or nameof(SoundAlertRule.HasSound))
        {
            return;
        }
        SaveSoundsSoon();
    }

    private void SaveSoundsSoon()
    {
        // While saved settings are being loaded into these properties, their change events are not
        // saved back.
        if (_isApplyingSettings)
        {
            return;
        }
        SaveSettingsDebounced();
    }

    private void StartSoundAlertQueue()
    {
        // Started only once, and only once _queueCts exists. The queue stops when that token is
        // cancelled.
        if (_soundQueueStarted || _queueCts == null)
        {
            return;
        }
        _soundQueueStarted = true;
        CancellationToken token = _queueCts.Token;
        _ = Task.Run(() => _soundAlertQueue.RunAsync(m => DebugLog("[Sounds] queue error: " + m), token));
    }

    /// <summary>A gift name typed by hand, for a gift that isn't in the catalog list.</summary>
    public string AddSoundGiftText
    {
        get => _addSoundGiftText;
        set => SetField(ref _addSoundGiftText, value ?? string.Empty);
    }

    private void AddSoundAlert()
    {
        GiftCatalogItem? picked = SelectedAddSoundGift;
        string typed = AddSoundGiftText.Trim();
        // A name typed by hand still gets the id of a catalog gift it matches exactly — the alert then
        // follows a gift renamed on TikTok exactly like one picked from the list.
        if (picked == null && typed.Length > 0)
        {
            // A typed name matches a catalog gift regardless of case. Gifts whose id is in
            // _duplicateGiftIds are never matched by name.
            picked = GiftCatalogItems.FirstOrDefault(g => string.Equals(g.Name?.Trim(), typed, StringComparison.OrdinalIgnoreCase) && !_duplicateGiftIds.Contains(g.GiftId));
        }
        if (picked == null && typed.Length == 0)
        {
            StatusMessage = "🔊 Pick a gift first, then press Add.";
            return;
        }

        // A catalog gift with no name keeps the name that was typed.
        SoundAlertRule rule = picked != null
            ? new SoundAlertRule { GiftName = picked.Name ?? typed, GiftId = picked.GiftId }
            : new SoundAlertRule { GiftName = typed };
        // The new rule goes on top and is selected, so the next "Use" assigns its sound.
        SoundAlerts.Insert(0, rule);
        SelectedSoundAlert = rule;
        SelectedAddSoundGift = null;
        AddSoundGiftText = string.Empty;
        StatusMessage = "🔊 Added " + rule.GiftName + ". Now pick its sound in the library below, or upload your own.";
    }

    /// <summary>Give one alert its own sound from file — copied into the app's sounds folder, so the original can move or be deleted.</summary>
    private void UploadSoundFor(SoundAlertRule rule)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Sound for " + rule.GiftName,
            Filter = "Sound files (*.mp3;*.wav;*.ogg;*.m4a;*.wma;*.aac)|*.mp3;*.wav;*.ogg;*.m4a;*.wma;*.aac|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        try
        {
            FileInfo source = new FileInfo(dlg.FileName);
            // 30 × 1024 × 1024 = 31,457,280 bytes.
            if (source.Length > 30L * 1024 * 1024)
            {
                ShowError("That file is over 30 MB — too big for a sound alert.");
                return;
            }
            Directory.CreateDirectory(SoundsFolder);
            string baseName = MyInstantsClient.SafeFileName(Path.GetFileNameWithoutExtension(source.Name));
            // An extension of up to 6 characters, including the dot, is kept. A file with no
            // extension, or a longer one, is saved as ".mp3".
            string ext = source.Extension.Length > 0 && source.Extension.Length <= 6 ? source.Extension : ".mp3";
            string dest = Path.Combine(SoundsFolder, "up-" + baseName + ext);
            int n = 2;
            // A file of the same name and the same length is taken to be the same sound and
            // reused. For a different length the name gets "-2", "-3" and so on until it is free
            // or matches.
            while (File.Exists(dest) && new FileInfo(dest).Length != source.Length)
            {
                dest = Path.Combine(SoundsFolder, "up-" + baseName + "-" + n + ext);
                n++;
            }
            // Picking a file that already sits at the destination skips the copy, because copying
            // a file onto itself fails.
            if (!string.Equals(Path.GetFullPath(dest), source.FullName, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source.FullName, dest, overwrite: true);
            }
            rule.SoundPath = dest;
            rule.SoundName = Path.GetFileNameWithoutExtension(source.Name);
            // An uploaded sound has no MyInstants link.
            rule.SourceUrl = string.Empty;
            SelectedSoundAlert = rule;
            StatusMessage = "🔊 " + rule.GiftName + " now plays \"" + rule.SoundName + "\". Press Test to hear it.";
        }
        catch (Exception ex)
        {
            ShowError("Couldn't use that file: " + ex.Message);
        }
    }

    /// <summary>
    /// Loads one page of whichever list the page has showing — a popularity list, a search, or Newest.
    /// Page 1 replaces the list and stops any preview; later pages are appended.
    /// </summary>
    private async Task BrowseSoundsAsync(string key, string? query, int page)
    {
        // Cancels the request before this one. Only the newest request may fill the list.
        _soundSearchCts?.Cancel();
        CancellationTokenSource cts = new CancellationTokenSource();
        _soundSearchCts = cts;
        string q = (query ?? string.Empty).Trim();
        string title = key == "search"
            ? "\"" + q + "\""
            : MyInstantsClient.BrowseSources.FirstOrDefault(src => src.Key == key)?.Name ?? key;

        SoundBusy = true;
        SoundSearchStatus = page == 1 ? "Loading " + title + "…" : "Loading more of " + title + "…";
        try
        {
            List<MyInstantsSound> items;
            bool more;
            try
            {
                (items, more) = await _myInstants.BrowseAsync(key, q, SoundRegionCode, page, cts.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && key == "search")
            {
                // The search page failed — MyInstants' API is the fallback, so the box still searches.
                DebugLog("[Sounds] MyInstants search page failed (" + ex.Message + ") — using its API instead.");
                (items, more) = await _myInstants.SearchAsync(q, page, cts.Token);
            }
            // Checked after the await. A result that arrives after a newer request has started is
            // thrown away rather than mixed into the list.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            if (page == 1)
            {
                StopPreview();
                SoundSearchResults.Clear();
            }
            // MyInstants repeats sounds across lists and pages, so skip any already shown or already in this batch.
            HashSet<string> seen = new HashSet<string>(SoundSearchResults.Select(s => s.Url), StringComparer.OrdinalIgnoreCase);
            int added = 0;
            foreach (MyInstantsSound sound in items)
            {
                if (seen.Add(sound.Url))
                {
                    SoundSearchResults.Add(sound);
                    added++;
                }
            }
            _soundListKey = key;
            _soundSearchQuery = q;
            _soundSearchPage = page;
            // A page that added nothing new ends paging. Otherwise reaching the end of the list
            // could keep pulling pages that are all repeats.
            SoundSearchHasMore = more && added > 0;

            // Only the popularity lists depend on the region, so a search or Newest shows no
            // region in its status.
            string region = key == "search" || key == "newest" ? string.Empty : " (" + (_selectedSoundRegion?.Name ?? "US") + ")";
            SoundSearchStatus = SoundSearchResults.Count > 0
                ? title + region + ": " + SoundSearchResults.Count + " sounds" + (SoundSearchHasMore ? " — scroll for more" : "") + ". ▶ to listen, Use to give it to the selected alert."
                : key == "search"
                    ? "Nothing on MyInstants for \"" + q + "\"."
                    : "MyInstants has nothing in " + title + " right now.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            DebugLog("[Sounds] MyInstants " + key + " page " + page + " failed: " + ex.Message);
            SoundSearchStatus = "Couldn't reach MyInstants (" + ex.Message + "). Check the internet connection and try again.";
        }
        finally
        {
            // Only the newest request clears the busy flag. An older one finishing late must not
            // show idle while a newer one is still loading.
            if (ReferenceEquals(_soundSearchCts, cts))
            {
                SoundBusy = false;
            }
        }
    }

    private async void PreviewSound(MyInstantsSound? s)
    {
        if (s == null || !MyInstantsClient.IsMyInstantsMedia(s.Url))
        {
            // Only MyInstants media is ever fetched and played.
            return;
        }
        try
        {
            // Pressing ▶ on the sound that is playing stops it and starts nothing.
            bool wasPlaying = ReferenceEquals(_previewing, s);
            StopPreview();
            if (wasPlaying)
            {
                return; // ▶ on the playing sound just stops it
            }
            _previewing = s;
            s.IsPlaying = true;
            string path;
            try
            {
                path = await _myInstants.DownloadAsync(s.Url, SoundPreviewFolder);
            }
            catch (Exception ex)
            {
                DebugLog("[Sounds] preview download failed for " + s.Name + ": " + ex.Message);
                StatusMessage = "🔊 Couldn't get \"" + s.Name + "\" from MyInstants.";
                if (ReferenceEquals(_previewing, s))
                {
                    StopPreview();
                }
                return;
            }
            // If another sound was picked during the download, this one is not played.
            if (!ReferenceEquals(_previewing, s))
            {
                return; // ▶ was pressed on something else while this downloaded
            }
            // Previews play at the master volume only; there is no rule to scale it by.
            MediaPlayer player = new MediaPlayer { Volume = SoundAlertsMasterVolume / 100.0 };
            player.MediaEnded += (_, _) =>
            {
                // A later preview has its own player. An old player ending or failing must not
                // stop that one.
                if (ReferenceEquals(_previewPlayer, player))
                {
                    StopPreview();
                }
            };
            player.MediaFailed += (_, args) =>
            {
                DebugLog("[Sounds] preview failed for " + s.Name + ": " + args.ErrorException?.Message);
                StatusMessage = "🔊 Couldn't play \"" + s.Name + "\" from MyInstants.";
                if (ReferenceEquals(_previewPlayer, player))
                {
                    StopPreview();
                }
            };
            player.MediaOpened += (_, _) => DebugLog("[Sounds] previewing " + s.Name);
            _previewPlayer = player;
            player.Open(new Uri(Path.GetFullPath(path), UriKind.Absolute));
            player.Play();
            StartAlertVolumeTimer();
        }
        catch (Exception ex)
        {
            DebugLog("[Sounds] preview failed: " + ex.Message);
        }
    }

    private void StopPreview([CallerMemberName] string? by = null)
    {
        MyInstantsSound? previewing = _previewing;
        if (previewing != null)
        {
            previewing.IsPlaying = false;
            _previewing = null;
            DebugLog($"[Sounds] preview of {previewing.Name} stopped ({by})");
        }
        // The fields are cleared before the player is stopped, so a MediaEnded raised during Stop
        // finds no current player.
        MediaPlayer? player = _previewPlayer;
        _previewPlayer = null;
        if (player == null)
        {
            return;
        }
        try
        {
            player.Stop();
            player.Close();
        }
        catch
        {
            // The preview player is already gone.
        }
    }

    /// <summary>'Use' puts the downloaded file on the selected alert.</summary>
    private async Task UseLibrarySoundAsync(MyInstantsSound? s)
    {
        if (s == null)
        {
            return;
        }
        SoundAlertRule? rule = SelectedSoundAlert;
        if (rule == null)
        {
            StatusMessage = "🔊 Pick which alert gets this sound first: add one above, or click Choose sound on one.";
            return;
        }
        SoundBusy = true;
        StatusMessage = "🔊 Saving \"" + s.Name + "\"…";
        try
        {
            string path = await _myInstants.DownloadAsync(s.Url, SoundsFolder);
            rule.SoundPath = path;
            rule.SoundName = s.Name;
            rule.SourceUrl = s.Url;
            StatusMessage = "🔊 " + rule.GiftName + " now plays \"" + s.Name + "\". Press Test to hear it.";
            DebugLog($"[Sounds] '{rule.GiftName}' → '{s.Name}' (saved as {Path.GetFileName(path)})");
        }
        catch (Exception ex)
        {
            DebugLog("[Sounds] download failed for " + s.Url + ": " + ex.Message);
            ShowError("Couldn't download \"" + s.Name + "\" from MyInstants: " + ex.Message);
        }
        finally
        {
            SoundBusy = false;
        }
    }

    private void TestSoundAlert(SoundAlertRule rule)
    {
        if (!rule.HasSound)
        {
            StatusMessage = "🔊 Give it a sound first: pick one in the library or upload your own.";
            return;
        }
        // The file is fetched first if it is not on disk yet. The play itself is posted to the
        // dispatcher.
        _ = EnsureSoundFileAsync(rule).ContinueWith(t =>
        {
            if (t.IsFaulted)
            {
                DebugLog("[Sounds] test failed for " + rule.GiftName + ": " + t.Exception?.GetBaseException().Message);
                StatusMessage = "🔊 Couldn't reach MyInstants for that sound.";
                return;
            }
            PlaySoundAlertNow(rule);
        }, TaskScheduler.Default);
    }

    /// <summary>A rule's own volume, scaled by the page-level master.</summary>
    private int VolumeFor(SoundAlertRule rule) => rule.Volume * SoundAlertsMasterVolume / 100;

    private void PlayGiftSoundAlerts(string username, int giftId, string giftName, int count, string? imageHash)
    {
        if (!CanSounds || !_soundAlertsEnabled)
        {
            return;
        }
        // Read once. The array is replaced as a whole on every list change and never edited in
        // place, so this pass always sees one complete set of rules.
        SoundAlertRule[] snapshot = _soundAlertSnapshot;
        if (snapshot.Length == 0)
        {
            return;
        }
        // A rule with neither a gift id nor a gift name never matches. The same goes for rules
        // that are switched off or have no sound.
        List<SoundAlertRule> matching = snapshot.Where(r => r.IsEnabled && r.HasSound && (r.GiftId > 0 || !string.IsNullOrWhiteSpace(r.GiftName)) && GiftMatchesConfig(r.GiftId, r.GiftName, giftId, giftName, imageHash)).ToList();
        if (matching.Count == 0)
        {
            return;
        }
        // When any matching rule plays once per gift in a combo, the loop runs once per gift, and
        // at least once. Each pass picks one rule at random. For example, with count 5 and two
        // rules where only one has EachInCombo, the loop ends at the first later pass that picks
        // the other rule.
        int repeats = matching.Any(r => r.EachInCombo) ? Math.Max(1, count) : 1;
        for (int i = 0; i < repeats; i++)
        {
            SoundAlertRule rule = matching.Count == 1
                ? matching[0]
                : matching[Random.Shared.Next(matching.Count)];
            // A rule that plays only once stops the loop after the first pass. A refused alert
            // (cap or queue full) also ends the loop, so no further alerts are tried for this
            // gift.
            if ((!rule.EachInCombo && i > 0) || !QueueSoundAlert(rule, giftName + " from " + username))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Queue one alert to play. In overlap mode it starts at once unless the cap of sounds already playing
    /// is reached; otherwise it goes on the sequential queue, which skips it when the queue is full.
    /// Returns whether the alert was taken.
    /// </summary>
    private bool QueueSoundAlert(SoundAlertRule rule, string why)
    {
        int cap = _soundAlertsMaxQueue;
        if (_soundAlertsSimultaneous)
        {
            // Counts sounds already playing plus alerts still fetching their file. Without the
            // second part, a burst of gifts could all pass the cap before any of them reached a
            // player. Invoke blocks here until the dispatcher answers.
            int running = _dispatcher.Invoke(() => _alertPlayers.Count) + Volatile.Read(ref _soundAlertsStarting);
            if (cap > 0 && running >= cap)
            {
                DebugLog($"[Sounds] {cap} sounds already playing — skipped {rule.SoundName} ({why}).");
                return false;
            }
            // Taken before the fetch starts, so this alert counts against the cap from now on.
            Interlocked.Increment(ref _soundAlertsStarting);
            _ = EnsureSoundFileAsync(rule).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // A failed fetch never reaches a player, so its place is given back here.
                    Interlocked.Decrement(ref _soundAlertsStarting);
                    DebugLog("[Sounds] download failed for " + rule.SoundName + ": " + t.Exception?.GetBaseException().Message);
                    return;
                }
                PlaySoundAlertNow(rule);
                // Posted after the play that PlaySoundAlertNow posts. The dispatcher runs the play
                // first, and only then does this alert stop counting as starting.
                _dispatcher.BeginInvoke(new Action(() => Interlocked.Decrement(ref _soundAlertsStarting)));
            }, TaskScheduler.Default);
            return true;
        }
        StartSoundAlertQueue();
        // The generation at the time of queueing. "Stop all sounds" bumps it, and every alert
        // queued before that is then dropped.
        int gen = Volatile.Read(ref _soundAlertGeneration);
        bool accepted = _soundAlertQueue.TryEnqueue(async () =>
        {
            if (Volatile.Read(ref _soundAlertGeneration) != gen)
            {
                return;
            }
            await EnsureSoundFileAsync(rule);
            // Checked again after the fetch, which may have taken a while. A stop pressed during
            // the download still skips this alert.
            if (Volatile.Read(ref _soundAlertGeneration) != gen)
            {
                return;
            }
            while (true)
            {
                SoundAlertQueue.PlayResult result = await _dispatcher.InvokeAsync(() => TryPlaySoundAlertNow(rule));
                if (result == SoundAlertQueue.PlayResult.FileMissing)
                {
                    // Nothing was played, so there is nothing to wait for.
                    DebugLog("[Sounds] no file for " + rule.SoundName + " — skipped in the queue.");
                    return;
                }
                // NoPlayer here means this rule's earlier play is still listed in
                // _activeSoundPlayers. The loop keeps retrying until that entry is cleared.
                if (result == SoundAlertQueue.PlayResult.NoPlayer)
                {
                    // No player was free yet — try again shortly.
                    await Task.Delay(120);
                    continue;
                }
                if (_isShuttingDown)
                {
                    break;
                }
                bool startedPlaying = false;
                // Waits at most 300 × 100 ms, about 30 seconds, for this alert's sound before the
                // queue moves on. The first checks only wait for the rule to show up in
                // _activeSoundPlayers. After that, each check looks for it to leave again.
                for (int waited = 0; waited < 300 && result == SoundAlertQueue.PlayResult.Playing; waited++)
                {
                    if (Volatile.Read(ref _soundAlertGeneration) != gen || _isShuttingDown)
                    {
                        break;
                    }
                    if (!startedPlaying)
                    {
                        startedPlaying = await _dispatcher.InvokeAsync(() => _activeSoundPlayers.ContainsKey(rule));
                    }
                    else if (!await _dispatcher.InvokeAsync(() => _activeSoundPlayers.ContainsKey(rule)))
                    {
                        // It was playing and is no longer — MediaEnded, MediaFailed or a stop cleared it. Done.
                        break;
                    }
                    await Task.Delay(100);
                }
                // One play per queued alert. Leaving here frees the queue for the next job.
                break;
            }
        }, cap);
        if (!accepted)
        {
            DebugLog($"[Sounds] queue full ({cap}) — skipped {rule.SoundName} ({why}).");
        }
        return accepted;
    }
}
