namespace FenroDex.Models
{
    /// <summary>
    /// A TTS model offered by the designer's model dropdown. <see cref="Id"/> is the
    /// model id, <see cref="Name"/> the display label and <see cref="Description"/> the
    /// streamer-facing description.
    /// </summary>
    public sealed record TtsModelOption(string Id, string Name, string Description)
    {
        /// <summary>
        /// Controls that show the item through ToString display the label, not the model id.
        /// </summary>
        public override string ToString() => Name;
    }
}
