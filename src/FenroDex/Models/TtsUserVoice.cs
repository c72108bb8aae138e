using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenroDex.Models
{
    /// <summary>
    /// One row of the streamer's per-user TTS voice map — a chat username
    /// bound to the ElevenLabs voice its messages are spoken with.
    /// </summary>
    public sealed class TtsUserVoice : INotifyPropertyChanged
    {
        private string _username = string.Empty;
        private string _userId = string.Empty;
        private string _voiceId = string.Empty;
        private string _voiceName = string.Empty;
        private bool _isBlocked;
        private bool _alwaysAllow;
        private int _timesSpoken;
        private DateTime? _lastSpokenUtc;

        /// <summary>
        /// Chat display name (see <see cref="NormalizeName" /> for the key form).
        /// </summary>
        public string Username
        {
            get => _username;
            // Stored as given. Only Normalize applies the NormalizeName key form.
            set => Set(ref _username, value);
        }

        /// <summary>
        /// Stable account id of the user, empty until known.
        /// </summary>
        public string UserId
        {
            get => _userId;
            set => Set(ref _userId, value);
        }

        /// <summary>ElevenLabs voice id stored in the row ("" = the default voice).</summary>
        public string VoiceId
        {
            get => _voiceId;
            set => Set(ref _voiceId, value);
        }

        /// <summary>
        /// Voice name shown beside the user in the per-user voice list.
        /// </summary>
        public string VoiceName
        {
            get => _voiceName;
            set => Set(ref _voiceName, value);
        }

        /// <summary>
        /// "Never say this user's messages".
        /// </summary>
        public bool IsBlocked
        {
            get => _isBlocked;
            set => Set(ref _isBlocked, value);
        }

        /// <summary>
        /// "Always allow" this user's messages.
        /// </summary>
        public bool AlwaysAllow
        {
            get => _alwaysAllow;
            set => Set(ref _alwaysAllow, value);
        }

        /// <summary>
        /// How many times this user's messages were spoken.
        /// </summary>
        public int TimesSpoken
        {
            get => _timesSpoken;
            set => Set(ref _timesSpoken, value);
        }

        /// <summary>UTC time a message from this user was last spoken; null when never.
        /// </summary>
        public DateTime? LastSpokenUtc
        {
            get => _lastSpokenUtc;
            set => Set(ref _lastSpokenUtc, value);
        }

        /// <summary>
        /// The member level the user was last seen at. 0 = unknown.
        /// </summary>
        public int LastSeenMemberLevel { get; set; }

        /// <summary>
        /// Canonical key form of a chat display name: trimmed, "@"-stripped, lowercased.
        /// </summary>
        public static string NormalizeName(string name)
            => (name ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();

        /// <summary>
        /// Normalizes the persisted fields in place (name key, trimmed ids/name, counter floors).
        /// </summary>
        public void Normalize()
        {
            // Trim runs before the '@' strip, so " @Bob" becomes "bob", and "@@bob" loses every
            // leading '@'. "@ Bob" keeps its inner space and becomes " bob".
            Username = NormalizeName(Username);
            // The setters accept null. These lines turn null into empty and trim surrounding
            // whitespace.
            VoiceId = (VoiceId ?? string.Empty).Trim();
            VoiceName = (VoiceName ?? string.Empty).Trim();
            UserId = (UserId ?? string.Empty).Trim();
            // Negative counters floor at 0. LastSeenMemberLevel is a plain auto-property, so
            // resetting it raises no change notification.
            if (TimesSpoken < 0) TimesSpoken = 0;
            if (LastSeenMemberLevel < 0) LastSeenMemberLevel = 0;
        }

        /// <summary>
        /// The voice name (or "(default voice)"), plus the last seen level and the spoken
        /// count when known.
        /// </summary>
        [JsonIgnore]
        public string SummaryLine
        {
            get
            {
                // Example: "Calm Narrator · seen at level 12 · spoken 3×". A row with no voice
                // name, level or count shows just "(default voice)".
                string voice = string.IsNullOrWhiteSpace(VoiceName) ? "(default voice)" : VoiceName;
                string level = LastSeenMemberLevel > 0 ? $" · seen at level {LastSeenMemberLevel}" : string.Empty;
                string count = TimesSpoken > 0 ? $" · spoken {TimesSpoken}×" : string.Empty;
                return voice + level + count;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values return early, so SummaryLine is not re-raised either.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // SummaryLine is derived — notify it too.
            if (name != nameof(SummaryLine))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SummaryLine)));
        }
    }
}
