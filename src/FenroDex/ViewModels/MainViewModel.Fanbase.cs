using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Media;
using System.Threading.Channels;
using Microsoft.Web.WebView2.Core;
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>Usernames as people write them: case kept, surrounding whitespace stripped,
    /// leading @ signs stripped, anything but letters, digits, '_' and '.' dropped.</summary>
    private static string SanitizeUsername(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // Null, empty and whitespace-only input all give an empty string.
            return string.Empty;
        }

        // Whitespace is trimmed before the @ signs are stripped. For example, "  @@Foo-Bar.9 "
        // becomes "FooBar.9". Letters and digits from any script are kept.
        var trimmed = value.Trim().TrimStart('@');
        var builder = new System.Text.StringBuilder(trimmed.Length);
        foreach (var c in trimmed)
        {
            if (char.IsLetterOrDigit(c) || c == '_' || c == '.')
            {
                builder.Append(c);
            }
        }

        return builder.ToString();
    }

    // --- FOLDERS ---
    private static string GetAppDataFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDex");
    
    private static string GetOverlayFolder() => Path.Combine(GetAppDataFolder(), "overlays");
    
    private static string GetGiftImageFolder() => Path.Combine(GetAppDataFolder(), "gift-cache");
    
    private static string GetLogsFolder() => Path.Combine(GetAppDataFolder(), "logs");

    /// <summary>Rewrites the overlay-state file through a uniquely named temp file plus a
    /// retried atomic <see cref="File.Move"/>. The move can fail for a moment with an
    /// <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/> while the
    /// destination is locked by a reader, so it is retried with a growing pause. Writes to the
    /// same path are serialized by a per-path gate.</summary>
    private static void WriteOverlayStateAtomic(string path, string json)
    {
        // The thread id and a fresh GUID make the temp name unique, so two writers aiming at the
        // same path never write into each other's temp file.
        var tempPath = $"{path}.{Environment.CurrentManagedThreadId:x}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The temp file is written outside the lock, so the gate is held only for the move
            // itself.
            File.WriteAllText(tempPath, json);
            // GetOrAdd hands back the same object for a given path string, so every writer to that
            // path shares one lock.
            lock (OverlayWriteGate(path))
            {
                // Attempts 1 to 11 swallow a lock-related failure and retry; the twelfth failure
                // is no longer caught and propagates to the caller.
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        File.Move(tempPath, path, true);
                        return;
                    }
                    catch (IOException) when (attempt < 12)
                    {
                    }
                    catch (UnauthorizedAccessException) when (attempt < 12)
                    {
                    }

                    // The pause grows by 10 ms per attempt, so the longest total wait before
                    // giving up is 10 × (1 + … + 11) = 660 ms.
                    Thread.Sleep(10 * attempt);
                }
            }
        }
        finally
        {
            // After a successful move the temp file no longer exists. This cleanup only matters
            // when the write or every move failed, and its own errors are swallowed so the
            // original exception is the one that surfaces.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
        }
    }

    private static object OverlayWriteGate(string path) =>
        _overlayWriteGates.GetOrAdd(path, _ => new object());

    // --- CHAT COMMAND PROPERTIES ---
    private MediaPlayer? _commandAudioPlayer;

    // Sounds started by PlaySoundFile, by full path, and the timer that keeps their volume in step.
    private readonly Dictionary<string, PlayingSound> _playingSounds = new(StringComparer.OrdinalIgnoreCase);
    private DispatcherTimer? _soundVolumeTimer;

    /// <summary>How often the timed-event overlay polls its state, in ms.</summary>
    private const int TimedEventPollMs = 500;

    private void AddChatCommand()
    {
        if (ChatCommands.Count >= 50)
        {
            ShowError("Maximum of 50 chat commands reached.");
            return;
        }

        var command = new Models.ChatCommand
        {
            Command = "command",
            Label = $"Command {ChatCommands.Count + 1}",
            CooldownSeconds = 30,
            Volume = 80,
            IsEnabled = true
        };
        ChatCommands.Add(command);
        SelectedChatCommand = command;
    }

    private void DeleteChatCommand()
    {
        if (SelectedChatCommand == null) return;
        // The selection moves to the first remaining command, or becomes null when the list is
        // empty.
        ChatCommands.Remove(SelectedChatCommand);
        SelectedChatCommand = ChatCommands.FirstOrDefault();
    }

    private void BrowseCommandAudio()
    {
        if (SelectedChatCommand == null) return;
        var path = BrowseAudioFile();
        if (path != null)
            SelectedChatCommand.AudioFilePath = path;
    }

    private static string? BrowseAudioFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select Audio File",
            Filter = "Audio files (*.mp3;*.wav;*.wma)|*.mp3;*.wav;*.wma|All files (*.*)|*.*",
            DefaultExt = ".mp3"
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private void TestCommandAudio()
    {
        if (SelectedChatCommand == null || string.IsNullOrWhiteSpace(SelectedChatCommand.AudioFilePath))
            return;
        PlayCommandAudio(SelectedChatCommand);
    }

    private void PlayCommandAudio(Models.ChatCommand cmd)
    {
        if (string.IsNullOrWhiteSpace(cmd.AudioFilePath) || !File.Exists(cmd.AudioFilePath))
        {
            DebugLog($"[Commands] Audio file not found: {cmd.AudioFilePath}");
            return;
        }

        // Invoke runs the player work on the dispatcher thread, because a MediaPlayer belongs to
        // the thread that created it.
        _dispatcher.Invoke(() =>
        {
            try
            {
                // Only one command sound plays at a time; a new one cuts off the previous one.
                _commandAudioPlayer?.Close();
                // Volume is a percentage, so 80 becomes 0.8.
                _commandAudioPlayer = new System.Windows.Media.MediaPlayer { Volume = cmd.Volume / 100.0 };
                // A relative path makes the Uri constructor throw, and the catch below logs it.
                _commandAudioPlayer.Open(new Uri(cmd.AudioFilePath, UriKind.Absolute));
                _commandAudioPlayer.Play();
                DebugLog($"[Commands] Playing audio: {cmd.AudioFileName} at {cmd.Volume}% volume");
            }
            catch (Exception ex)
            {
                DebugLog($"[Commands] Audio playback failed: {ex.Message}");
            }
        });
    }

    private void PlaySoundFile(string path, int volume)
    {
        PlaySoundFile(path, () => volume);
    }

    /// <summary>Plays an audio file over whatever is already playing. The level comes from a
    /// delegate read again by the volume timer, so moving the control while a sound plays
    /// changes how loud it actually is.</summary>
    private void PlaySoundFile(string path, Func<int> volume)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        // The full path is the key, so different spellings of the same file share one entry. The
        // dictionary also ignores case.
        var key = Path.GetFullPath(path);
        // BeginInvoke does not wait, so the caller returns before playback starts. Every read and
        // write of _playingSounds here runs on the dispatcher thread, which is why it takes no
        // lock.
        _dispatcher.BeginInvoke(() =>
        {
            try
            {
                // One file plays once at a time: another use of the same sound while it is
                // still playing is skipped, and it only plays again once the first run is over.
                if (_playingSounds.TryGetValue(key, out var running))
                {
                    if (!SoundHasRunOut(running))
                    {
                        DebugLog($"[Sound] {Path.GetFileName(path)} is still playing — not started again on top of itself");
                        return;
                    }

                    StopSound(key, running);
                }

                // The level is clamped to 0–100, so 150 plays at 1.0 and -5 plays silent.
                var level = Math.Clamp(volume(), 0, 100);
                var player = new MediaPlayer { Volume = level / 100.0 };
                player.MediaOpened += (_, _) => DebugLog($"[Sound] playing {Path.GetFileName(path)} at {level}%");
                // The handler passes its own player with no entry, so StopSound only removes the
                // dictionary entry if that entry still holds this player.
                player.MediaEnded += (_, _) => StopSound(key, null, player);
                player.MediaFailed += (_, e) =>
                {
                    DebugLog($"[Sound] could not play {Path.GetFileName(path)}: {e.ErrorException?.Message}");
                    StopSound(key, null, player);
                };
                // The entry is registered before Open, so a MediaFailed raised quickly already
                // finds it.
                _playingSounds[key] = new PlayingSound { Player = player, Volume = volume };
                player.Open(new Uri(key, UriKind.Absolute));
                player.Play();
                // The timer is started only after the entry exists, so its first tick does not see
                // an empty dictionary and stop straight away.
                StartSoundVolumeTimer();
            }
            catch (Exception ex)
            {
                DebugLog($"[Sound] playback failed: {ex.Message}");
            }
        });
    }

    /// <summary>True once a clip has played out. When the file's real length is known, that
    /// length plus a few seconds in case the player mis-reports it; without a known length,
    /// after ten minutes — no sound suppresses retriggers forever.</summary>
    private static bool SoundHasRunOut(PlayingSound s)
    {
        // NaturalDuration has no TimeSpan until the media has opened, so a clip that never opens
        // falls back to the ten-minute limit. For a 4-second clip the entry runs out 7 seconds
        // after it started.
        var age = DateTime.UtcNow - s.StartedUtc;
        return s.Player.NaturalDuration.HasTimeSpan
            ? age > s.Player.NaturalDuration.TimeSpan + TimeSpan.FromSeconds(3)
            : age > TimeSpan.FromMinutes(10);
    }

    /// <summary>Closes a sound and forgets it — but only if it is still the entry that was
    /// started. A sound's MediaEnded and MediaFailed can arrive late, after a later run of the
    /// same file is registered; that later entry is left alone.</summary>
    private void StopSound(string key, PlayingSound? entry, MediaPlayer? player = null)
    {
        player ??= entry?.Player;
        if (player == null)
        {
            return;
        }

        try
        {
            // Close may throw for a player in a bad state. The error is swallowed so the entry is
            // still removed below.
            player.Close();
        }
        catch
        {
        }

        if (_playingSounds.TryGetValue(key, out var current) && ReferenceEquals(current.Player, player))
        {
            _playingSounds.Remove(key);
        }
    }

    /// <summary>Keeps every sound that is still playing at its control's current level — a
    /// moving slider changes how loud the clip actually is while it plays.</summary>
    private void StartSoundVolumeTimer()
    {
        if (_soundVolumeTimer == null)
        {
            _soundVolumeTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _soundVolumeTimer.Tick += (_, _) =>
            {
                // The loop walks a copy because StopSound removes entries from the dictionary
                // being enumerated.
                foreach (var (key, s) in _playingSounds.ToList())
                {
                    // A clip that has played out (or stopped) is forgotten, so the same sound can
                    // play again and nothing keeps retriggers blocked forever.
                    if (SoundHasRunOut(s))
                    {
                        StopSound(key, s);
                        continue;
                    }

                    double wanted;
                    // If the volume delegate throws, only this tick is skipped for that sound, and
                    // it keeps playing at its previous level.
                    try { wanted = Math.Clamp(s.Volume(), 0, 100) / 100.0; }
                    catch { continue; }

                    // The 0.001 tolerance stops the same volume from being written again on every
                    // 200 ms tick.
                    if (Math.Abs(s.Player.Volume - wanted) > 0.001)
                    {
                        s.Player.Volume = wanted;
                    }
                }

                if (_playingSounds.Count == 0)
                {
                    // The timer stops once nothing is playing and is started again by the next
                    // PlaySoundFile.
                    _soundVolumeTimer!.Stop();
                }
            };
        }

        _soundVolumeTimer.Start();
    }

    /// <summary>True when a sidecar event counts as ordinary chat. An explicit comment flag
    /// decides first, then the event kind; without either, the message counts as chat unless
    /// it is one of the sidecar's fixed event phrases.</summary>
    private static bool IsSpeakableChat(string? kind, string? message, bool? isComment = null)
    {
        // The flag beats the kind, even when they disagree: isComment false with kind "chat" gives
        // false.
        if (isComment.HasValue)
        {
            return isComment.Value;
        }

        if (!string.IsNullOrWhiteSpace(kind))
        {
            return string.Equals(kind, "chat", StringComparison.OrdinalIgnoreCase);
        }

        var text = (message ?? string.Empty).Trim();
        // The message is trimmed before it is compared, so surrounding whitespace does not hide an
        // event phrase.
        return !SidecarEventPhrases.Contains(text);
    }

    private void ProcessChatCommand(string username, string message, bool isMod)
    {
        // Chat commands are a PRO feature.
        if (!CanProFeatures)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(message) || !message.StartsWith('!'))
            return;

        // Every leading '!' is stripped and only the first word counts: "!!Hello world" gives
        // "Hello", while a bare "!" gives nothing.
        var commandText = message.TrimStart('!').Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(commandText)) return;

        // The list is copied on the dispatcher thread so it is never read while the UI is changing
        // it.
        var commands = _dispatcher.CheckAccess()
            ? ChatCommands.ToList()
            : _dispatcher.Invoke(() => ChatCommands.ToList());

        // When several enabled commands share a name, the first one in the list wins.
        var cmd = commands.FirstOrDefault(c => c.IsEnabled && c.Command.Equals(commandText, StringComparison.OrdinalIgnoreCase));
        if (cmd == null) return;

        // Mod-only commands are refused for anyone who isn't a mod. With the flag off the
        // command works for anyone.
        if (cmd.ModOnly && !isMod)
        {
            DebugLog($"[Commands] !{commandText} denied for {username}: mod-only");
            return;
        }

        if (cmd.IsCooldownActive)
        {
            // Whole seconds elapsed are truncated. With a cooldown of 30 triggered 12.7 s ago,
            // this shows 18.
            var remaining = cmd.CooldownSeconds - (int)(DateTime.UtcNow - cmd.LastTriggeredUtc).TotalSeconds;
            DebugLog($"[Commands] !{commandText} cooldown active ({remaining}s remaining)");
            // Show cooldown on status bar
            _dispatcher.Invoke(() => StatusMessage = $"!{commandText} on cooldown ({remaining}s left)");
            return;
        }

        // The cooldown is stamped before the audio is attempted, so it starts even when the file
        // turns out to be missing.
        _dispatcher.Invoke(() =>
        {
            cmd.LastTriggeredUtc = DateTime.UtcNow;
            cmd.LastTriggeredBy = username;
        });

        DebugLog($"[Commands] !{commandText} triggered by {username}");
        
        // Show trigger on status bar
        _dispatcher.Invoke(() => StatusMessage = $"!{commandText} triggered by {username}");
        
        PlayCommandAudio(cmd);
    }

    // --- FANBASE PROPERTIES ---
    private readonly FanbaseService _fanbase = new();
    public System.Collections.ObjectModel.ObservableCollection<FanbaseGroup> FanbaseGroups { get; } = new();
    private Models.FanbaseGroup? _selectedFanbaseGroup;
    private string _newFanbaseMemberUsername = string.Empty;
    private DateTime? _newFanbaseMemberBirthDate;

    public Models.FanbaseGroup? SelectedFanbaseGroup
    {
        get => _selectedFanbaseGroup;
        set
        {
            // The add-member and remove-group commands depend on this selection, so their
            // availability is refreshed on every change.
            if (SetField(ref _selectedFanbaseGroup, value))
            {
                OnPropertyChanged(nameof(HasSelectedFanbaseGroup));
                AddFanbaseMemberCommand.RaiseCanExecuteChanged();
                RemoveFanbaseGroupCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasSelectedFanbaseGroup => SelectedFanbaseGroup != null;

    public string NewFanbaseMemberUsername
    {
        get => _newFanbaseMemberUsername;
        set
        {
            if (SetField(ref _newFanbaseMemberUsername, value))
                AddFanbaseMemberCommand.RaiseCanExecuteChanged();
        }
    }

    public DateTime? NewFanbaseMemberBirthDate
    {
        get => _newFanbaseMemberBirthDate;
        set => SetField(ref _newFanbaseMemberBirthDate, value);
    }

    public RelayCommand AddFanbaseGroupCommand { get; private set; } = null!;
    public RelayCommand RemoveFanbaseGroupCommand { get; private set; } = null!;
    public RelayCommand AddFanbaseMemberCommand { get; private set; } = null!;
    public RelayCommand<Models.FanbaseMember> RemoveFanbaseMemberCommand { get; private set; } = null!;
    public RelayCommand<Models.FanbaseMember> ResetFanbaseMemberCommand { get; private set; } = null!;
    public RelayCommand<Models.FanbaseMember> TestFanbaseMemberCommand { get; private set; } = null!;

    private void InitializeFanbase()
    {
        AddFanbaseGroupCommand = new RelayCommand(AddFanbaseGroup);
        RemoveFanbaseGroupCommand = new RelayCommand(RemoveFanbaseGroup, () => SelectedFanbaseGroup != null);
        AddFanbaseMemberCommand = new RelayCommand(AddFanbaseMember, () =>
            SelectedFanbaseGroup != null && !string.IsNullOrWhiteSpace(NewFanbaseMemberUsername));
        RemoveFanbaseMemberCommand = new RelayCommand<FanbaseMember>(RemoveFanbaseMember);
        ResetFanbaseMemberCommand = new RelayCommand<FanbaseMember>(ResetFanbaseMember);
        TestFanbaseMemberCommand = new RelayCommand<FanbaseMember>(TestFanbaseMember);

        try
        {
            // A failed load leaves the list empty or partly filled rather than stopping startup.
            foreach (var group in _fanbase.Load())
            {
                FanbaseGroups.Add(group);
                WireFanbaseGroup(group);
            }
        }
        catch (Exception ex)
        {
            DebugLog($"[Fanbase] Load failed: {ex.Message}");
        }

        // Groups loaded above were wired by hand. The handler below is attached only afterwards,
        // so loading neither wires a group twice nor saves a half-built list. This is null when
        // nothing loaded.
        SelectedFanbaseGroup = FanbaseGroups.FirstOrDefault();

        // Wire any group added or removed later, so edits to it get saved.
        FanbaseGroups.CollectionChanged += (_, e) =>
        {
            // Adding or removing a group wires or unwires it and then saves.
            foreach (var group in e.NewItems?.OfType<FanbaseGroup>() ?? Enumerable.Empty<FanbaseGroup>())
                WireFanbaseGroup(group);
            foreach (var group in e.OldItems?.OfType<FanbaseGroup>() ?? Enumerable.Empty<FanbaseGroup>())
                UnwireFanbaseGroup(group);
            SaveFanbase();
        };
    }

    private void WireFanbaseGroup(FanbaseGroup group)
    {
        group.PropertyChanged += OnFanbaseItemChanged;
        group.Members.CollectionChanged += OnFanbaseMembersChanged;
        foreach (var member in group.Members)
            member.PropertyChanged += OnFanbaseItemChanged;
    }

    /// <summary>
    /// This must mirror WireFanbaseGroup exactly, or a removed group keeps triggering saves.
    /// </summary>
    private void UnwireFanbaseGroup(FanbaseGroup group)
    {
        group.PropertyChanged -= OnFanbaseItemChanged;
        group.Members.CollectionChanged -= OnFanbaseMembersChanged;
        foreach (var member in group.Members)
            member.PropertyChanged -= OnFanbaseItemChanged;
    }

    private void OnFanbaseMembersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        foreach (var member in e.NewItems?.OfType<FanbaseMember>() ?? Enumerable.Empty<FanbaseMember>())
            member.PropertyChanged += OnFanbaseItemChanged;
        foreach (var member in e.OldItems?.OfType<FanbaseMember>() ?? Enumerable.Empty<FanbaseMember>())
            member.PropertyChanged -= OnFanbaseItemChanged;
        SaveFanbase();
    }

    private void OnFanbaseItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any property change on any group or member rewrites the whole snapshot.
        SaveFanbase();
    }

    /// <summary>Persists the FanBase; a failure is logged instead of thrown.</summary>
    private void SaveFanbase()
    {
        try
        {
            _fanbase.SaveSnapshot(FanbaseGroups);
        }
        catch (Exception ex)
        {
            DebugLog($"[Fanbase] Save failed: {ex.Message}");
        }
    }

    private void AddFanbaseGroup()
    {
        // Adding a group saves through the CollectionChanged handler.
        if (FanbaseGroups.Count >= 12)
        {
            StatusMessage = "Fanbase is capped at 12 groups.";
            return;
        }

        var group = new FanbaseGroup { Name = $"Group {FanbaseGroups.Count + 1}" };
        FanbaseGroups.Add(group);
        SelectedFanbaseGroup = group;
    }

    private void RemoveFanbaseGroup()
    {
        var group = SelectedFanbaseGroup;
        if (group == null) return;

        var index = FanbaseGroups.IndexOf(group);
        FanbaseGroups.Remove(group);
        // Selection moves to the previous neighbour: removing index 3 selects index 2, removing
        // index 0 selects the new index 0, and it is null once the list is empty.
        SelectedFanbaseGroup = FanbaseGroups.ElementAtOrDefault(Math.Max(0, index - 1)) ?? FanbaseGroups.FirstOrDefault();
        StatusMessage = $"Removed group \"{group.Name}\".";
    }

    private void AddFanbaseMember()
    {
        var group = SelectedFanbaseGroup;
        if (group == null) return;

        var username = FanbaseMember.Normalize(NewFanbaseMemberUsername);
        if (string.IsNullOrEmpty(username)) return;

        if (group.Members.Count >= 500)
        {
            StatusMessage = $"\"{group.Name}\" is capped at 500 members.";
            return;
        }

        // The duplicate check compares the normalized names ordinally, and runs after the size
        // cap.
        if (group.Members.Any(m => m.Username == username))
        {
            StatusMessage = $"@{username} is already in \"{group.Name}\".";
            return;
        }

        if (group.RequiresBirthday && NewFanbaseMemberBirthDate == null)
        {
            StatusMessage = $"\"{group.Name}\" is a birthday group — pick a date for @{username} first.";
            return;
        }

        group.Members.Add(new FanbaseMember
        {
            Username = username,
            BirthDate = NewFanbaseMemberBirthDate,
            AddedUtc = DateTime.UtcNow
        });
        // Clearing the name also disables the add command through the property setter.
        NewFanbaseMemberUsername = string.Empty;
        NewFanbaseMemberBirthDate = null;
        StatusMessage = $"Added @{username} to \"{group.Name}\".";
    }

    private void RemoveFanbaseMember(FanbaseMember? member)
    {
        if (member == null) return;
        // The command passes only the member, so its group is found by searching every group.
        var group = FanbaseGroups.FirstOrDefault(g => g.Members.Contains(member));
        if (group == null) return;
        group.Members.Remove(member);
        StatusMessage = $"Removed @{member.Username} from \"{group.Name}\".";
    }

    private void ResetFanbaseMember(FanbaseMember? member)
    {
        if (member == null) return;
        FanbaseService.ResetMember(member);
        SaveFanbase();
        StatusMessage = $"@{member.Username}'s allowance has been given back.";
    }

    private void TestFanbaseMember(FanbaseMember? member)
    {
        if (member == null) return;
        var group = FanbaseGroups.FirstOrDefault(g => g.Members.Contains(member));
        if (group == null) return;

        // A test always uses the group's real configured values, but walks through the
        // same PiShock gates as a live redemption — it never bypasses the kill-switch,
        // the daily limit or the queue.
        if (!FireFanbaseReward(group, $"{member.DisplayUsername} (test)"))
        {
            StatusMessage = "Test blocked — check the PiShock kill-switch, daily limit and queue.";
        }
    }

    private void ProcessFanbaseCommand(string username, string userId, string nickname, string message)
    {
        if (!CanFanbase) return;
        if (string.IsNullOrWhiteSpace(message) || !message.StartsWith('!')) return;

        var commandText = message.TrimStart('!').Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(commandText)) return;

        // Group lookup, redemption, status text and save all run on the dispatcher thread that
        // owns FanbaseGroups.
        _dispatcher.Invoke(() =>
        {
            // When several enabled groups use the same command, the first one wins.
            var group = FanbaseGroups.FirstOrDefault(g =>
                g.IsEnabled && !string.IsNullOrWhiteSpace(g.Command) &&
                g.Command.Equals(commandText, StringComparison.OrdinalIgnoreCase));
            if (group == null) return;

            // Local time, not UTC, is passed here.
            var result = _fanbase.TryRedeem(group, userId, username, nickname, DateTime.Now);
            if (!result.Granted)
            {
                // Non-members are not reported, or every chat line using the command
                // would post a complaint.
                if (result.Outcome != FanbaseRedeemOutcome.NotAMember)
                    StatusMessage = result.Message;
                DebugLog($"[Fanbase] !{group.Command} denied for {username}: {result.Outcome}");
                return;
            }

            if (!FireFanbaseReward(group, username))
            {
                // The redemption was used up but the downstream gate blocked it. Give the
                // period allowance back so a kill-switch or queue pile-up never eats it.
                if (result.Member != null)
                {
                    // Both counters are taken back, clamped so they never go below 0.
                    result.Member.RedemptionsThisPeriod = Math.Max(0, result.Member.RedemptionsThisPeriod - 1);
                    result.Member.LifetimeRedemptions = Math.Max(0, result.Member.LifetimeRedemptions - 1);
                    result.Member.NotifyLedgerChanged();
                }

                StatusMessage = $"@{username}'s {group.Name} perk was blocked — allowance refunded.";
                DebugLog($"[Fanbase] !{group.Command} blocked downstream for {username} — refunded.");
            }
            else
            {
                StatusMessage = result.Message;
                DebugLog($"[Fanbase] !{group.Command} granted to {username}");
            }

            // One save covers both the granted and the refunded outcomes.
            SaveFanbase();
        });
    }

    /// <summary>Fires a group's reward through the same PiShock path as every other trigger:
    /// kill-switch, daily limit, bounded queue, volume and VIP gates, logging and the overlay.
    /// Returns false when any gate blocked it.</summary>
    private bool FireFanbaseReward(FanbaseGroup group, string username)
    {
        // The kill-switch and the daily limit are checked before anything is recorded, so a reward
        // blocked here leaves no trigger, stat or announcement behind.
        if (DisablePiShockTriggers) return false;
        if (IsDailyLimitReached())
        {
            StatusMessage = $"Daily trigger limit reached ({DailyMaxTriggers}).";
            return false;
        }

        // The group is normalized before any of its values are read.
        group.Normalize();

        // A RAGE MODE perk goes through the RAGE MODE path instead of the ordinary
        // PiShock queue and its size cap.
        if (group.IsRageAction)
        {
            // The profile is clamped to 1–3: 0 runs as profile 1 and 7 runs as profile 3.
            var profile = Math.Clamp(group.RageProfile, 1, 3);
            var rageGate = profile switch { 1 => CanRageMode, 2 => CanRageMode2, _ => CanRageMode3 };
            if (!rageGate)
            {
                StatusMessage = $"⭐ {group.Name} — RAGE MODE {profile} is VIP-only.";
                return false;
            }

            RecordTrigger("fanbase:" + group.Id);
            PlayNotificationSound();
            StatusMessage = $"⭐ {group.Name} — {username} redeemed 🔥 RAGE MODE {profile}!";
            switch (profile)
            {
                case 2: TriggerRageProfile(RageMode2Config, 2, username); break;
                case 3: TriggerRageProfile(RageMode3Config, 3, username); break;
                default: TriggerRageMode(username); break;
            }
            return true;
        }

        // Bounded queue: refuse when the configured number of actions is already pending.
        var pcMax = PiShockMaxQueueSize;
        // A cap of 0 or less means the queue is unbounded. CompareExchange with equal values is
        // used as an atomic read.
        if (pcMax > 0 && Interlocked.CompareExchange(ref _piShockQueuePending, 0, 0) >= pcMax)
        {
            StatusMessage = $"PiShock queue full ({pcMax} pending).";
            return false;
        }

        // Group values are capped by the global maximums: a group intensity of 80 with a maximum
        // of 50 sends 50.
        var intensity = Math.Min(MaxIntensityAllowed, group.Intensity);
        var duration = Math.Min(MaxDurationAllowedSeconds, group.DurationSeconds);
        var action = group.ActionType ?? "Shock";
        var target = group.TargetDevice ?? "All";

        RecordTrigger("fanbase:" + group.Id);
        PlayNotificationSound();

        // An action with zero intensity is not added to recent shocks, though it is still counted
        // in the stats below.
        if (intensity > 0)
        {
            RecordRecentShock(username, "⭐ " + group.Name, action, intensity, duration, true, false);
        }

        RecordActionStat(action, intensity, duration);
        AnnounceToTikTok(TikTokAnnounceKind.Fanbase, username, null, action, intensity, duration, group.Name);
        // The action is counted as pending before the write and taken back if the write fails.
        Interlocked.Increment(ref _piShockQueuePending);
        var queued = group.UseOscillating
            ? _piShockQueue.Writer.TryWrite(() => ExecutePiShockOscillatingAsync(action, intensity, duration, target))
            : _piShockQueue.Writer.TryWrite(() => ExecutePiShockActionAsync(action, intensity, duration, target));
        if (!queued)
        {
            // The action was not queued, so it no longer counts as pending.
            Interlocked.Decrement(ref _piShockQueuePending);
            return false;
        }

        return true;
    }

    private string _discordBaseUrl = string.Empty;
    private bool _isDiscordLinked;
    private string _discordUsername = string.Empty;

    public string DiscordBaseUrl
    {
        get => _discordBaseUrl;
        set => SetField(ref _discordBaseUrl, value);
    }

    public bool IsDiscordLinked
    {
        get => _isDiscordLinked;
        private set
        {
            // IsDiscordNotLinked and the unlink command both follow this value, so they are
            // refreshed with it.
            if (SetField(ref _isDiscordLinked, value))
            {
                OnPropertyChanged(nameof(IsDiscordNotLinked));
                UnlinkDiscordCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsDiscordNotLinked => !IsDiscordLinked;

    public string DiscordUsername
    {
        get => _discordUsername;
        private set => SetField(ref _discordUsername, value);
    }

    public string DiscordTier
    {
        get => _discordTier;
        private set
        {
            // The tier feeds the label, the features text and the entitlements, so all three are
            // refreshed whenever it changes.
            if (SetField(ref _discordTier, value))
            {
                OnPropertyChanged(nameof(DiscordTierLabel));
                OnPropertyChanged(nameof(DiscordFeaturesText));
                NotifyEntitlements();
            }
        }
    }
}
