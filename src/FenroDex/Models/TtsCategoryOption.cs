namespace FenroDex.Models
{
    /// <summary>
    /// An option for a "Search Voices by category" toggle in the TTS designer.
    /// <see cref="UseCases"/> holds the ElevenLabs catalog's snake_case use-case value;
    /// <see cref="Name"/> is the readable name shown to the streamer.
    /// </summary>
    public sealed record TtsCategoryOption(string UseCases, string Name, string Description)
    {
        /// <summary>
        /// Controls that show the item through ToString display the readable name, not the use-case
        /// value.
        /// </summary>
        public override string ToString() => Name;
    }
}
