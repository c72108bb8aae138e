using System;
using System.Text.Json.Serialization;

namespace FenroDex.Models
{
    /// <summary>
    /// One voice the streamer can pick for the TTS Readalong. <see cref="IsLibrary"/>
    /// distinguishes the voices from the streamer's own ElevenLabs account from the
    /// shared library catalog.
    /// </summary>
    public sealed class TtsVoice
    {
        /// <summary>
        /// This is a plain class without change notification: flipping IsFavourite or IsExcluded
        /// does not refresh bound glyphs by itself. The JsonIgnore members are derived from the
        /// stored ones and are not saved.
        /// </summary>
        public string VoiceId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// True for shared library voices; false for the streamer's own account voices.
        /// </summary>
        public bool IsLibrary { get; set; }
        /// <summary>
        /// Category, Language and UseCase must stay non-null. IsAlwaysWarm, IsCharacterVoice and
        /// IsEnglish call Equals or StartsWith on them directly, and a null there throws. IsEnglish
        /// matches any tag starting with "en", so "en-GB" counts as English.
        /// </summary>
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string PreviewUrl { get; set; } = string.Empty;

        /// <summary>
        /// ElevenLabs' own style tags for the voice (comma-separated, often empty).
        /// </summary>
        public string Labels { get; set; } = string.Empty;

        /// <summary>
        /// Owner id of a shared library voice.
        /// </summary>
        public string PublicOwnerId { get; set; } = string.Empty;

        /// <summary>
        /// False for a library voice that free-plan users cannot use via the API.
        /// Defaulted true so older saved configs without this field keep working.
        /// </summary>
        public bool FreeUsersAllowed { get; set; } = true;

        /// <summary>
        /// ElevenLabs' own language tag for the voice ("en", "es", "fr", ...).
        /// </summary>
        public string Language { get; set; } = string.Empty;

        /// <summary>
        /// ElevenLabs' own use-case tag ("characters_animation", "narrative_story", ...).
        /// </summary>
        public string UseCase { get; set; } = string.Empty;

        /// <summary>
        /// Descriptive text carried by the catalog entry; empty when none.
        /// </summary>
        public string Descriptive { get; set; } = string.Empty;

        /// <summary>
        /// How many users cloned this voice; 0 or less when unknown.
        /// </summary>
        public long ClonedByCount { get; set; }

        /// <summary>
        /// True for the streamer's own account voices in the "premade" category.
        /// </summary>
        [JsonIgnore]
        public bool IsAlwaysWarm => !IsLibrary && Category.Equals("premade", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True when the voice's use case is characters_animation.
        /// </summary>
        [JsonIgnore]
        public bool IsCharacterVoice => UseCase.Equals("characters_animation", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Popularity badge text — "N users". Empty when the count is not positive.
        /// </summary>
        [JsonIgnore]
        public string Popularity => ClonedByCount <= 0 ? string.Empty : $"{ClonedByCount:N0} users";
        /// <summary>True when ElevenLabs tagged the voice English (<see cref="Language"/>).
        /// Empty/unknown counts as non-English.
        /// </summary>
        [JsonIgnore]
        public bool IsEnglish => Language.StartsWith("en", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The streamer's personal favourite star (independent of <see cref="IsExcluded"/>).
        /// </summary>
        public bool IsFavourite { get; set; }

        /// <summary>
        /// The streamer's personal "disable/ignore" bookmark.
        /// </summary>
        public bool IsExcluded { get; set; }

        /// <summary>
        /// The language-filter rule: when <paramref name="englishOnly"/> is on, library
        /// voices pass only if they are English or a favourite; account voices always pass.
        /// </summary>
        /// <param name="englishOnly">Whether the "English only" filter is on.</param>
        public bool PassesLanguageFilter(bool englishOnly)
            => !englishOnly || !IsLibrary || IsEnglish || IsFavourite;

        /// <summary>
        /// True for a voice the streamer can pick — everything except the personal
        /// "disable/ignore" bookmark.
        /// </summary>
        [JsonIgnore]
        public bool IsUsable => !IsExcluded;

        /// <summary>Filled star when <see cref="IsFavourite"/>, hollow otherwise.
        /// </summary>
        [JsonIgnore]
        public string FavouriteGlyph => IsFavourite ? "★" : "☆";

        /// <summary>"🚫" when <see cref="IsExcluded"/>, hollow otherwise.
        /// </summary>
        [JsonIgnore]
        public string ExcludedGlyph => IsExcluded ? "🚫" : "⊘";

        /// <summary>
        /// False only for library voices that free-plan users cannot use.
        /// </summary>
        [JsonIgnore]
        public bool IsFreePlanSafe => !IsLibrary || FreeUsersAllowed;

        /// <summary>"library" / "my voices" — the source tag shown per voice.
        /// </summary>
        [JsonIgnore]
        public string Source => IsLibrary ? "library" : "my voices";

        /// <summary>
        /// Picker display: the plain name, plus ElevenLabs' own style tags when there are any.
        /// </summary>
        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                // Whitespace-only Labels count as none. For example, Name "Calm Narrator" with
                // Labels "calm, deep" shows "Calm Narrator  ·  calm, deep", with two spaces on
                // each side of the dot.
                if (!string.IsNullOrWhiteSpace(Labels)) return Name + "  ·  " + Labels;
                return Name;
            }
        }
    }
}
