using System;

namespace FenroDex.Models
{
    /// <summary>
    /// What the timed-events overlay shows on an open event's card, worked out from the event's
    /// rule alone (the window's own numbers — time left, gifts in, shocks left — come from the
    /// window).
    /// </summary>
    public static class TimedEventFeed
    {
        /// <summary>One card's text and scene.</summary>
        /// <param name="Feed">The call to action: which gift to send and what it does.</param>
        /// <param name="Scene">The scene the card draws: <c>wheel</c>, <c>roulette</c> or <c>shock</c>.</param>
        /// <param name="Wheel">The wheel a gift spins (wheel scene), else 0.</param>
        /// <param name="WinWedge">The text on the scene's highlighted wedge, chamber or bolt.</param>
        /// <param name="UnderLimit">The line under the gift count: the per-window cap, or that there is none.</param>
        /// <param name="Mode">What one gift adds: <c>spins</c> or <c>hits</c>.</param>
        /// <param name="CountdownLabel">The words beside the countdown.</param>
        /// <param name="Title">The scene's title.</param>
        /// <param name="Count">The per-window cap on gifts; 0 = no cap.</param>
        /// <param name="Guaranteed">What every gift is sure to get, or null when it is left to chance.</param>
        public sealed record Item(string Feed, string Scene, int Wheel, string WinWedge, string UnderLimit,
            string Mode, string CountdownLabel, string? Title, int Count, string? Guaranteed);

        public static Item Describe(TimedEventConfig cfg)
        {
            string gift = string.IsNullOrWhiteSpace(cfg.TriggerGiftName) ? "the gift" : cfg.TriggerGiftName;
            string range = $"{Math.Min(cfg.MinIntensity, cfg.MaxIntensity)}–{Math.Max(cfg.MinIntensity, cfg.MaxIntensity)}%";
            string strength = cfg.RandomIntensity ? range : $"{cfg.FixedIntensity}%";
            string action = string.IsNullOrWhiteSpace(cfg.ActionType) ? "Shock" : cfg.ActionType;

            string scene, feed, winWedge, mode, guaranteed;
            int wheel = 0;
            switch (cfg.Kind)
            {
                case TimedEventConfig.KindWheelUnlock:
                    scene = "wheel";
                    wheel = cfg.WheelSlot;
                    feed = $"Send {gift} to spin wheel {cfg.WheelSlot}";
                    winWedge = "SPIN";
                    mode = "spins";
                    guaranteed = $"Every {gift} = 1 spin";
                    break;
                case TimedEventConfig.KindRouletteUnlock:
                    scene = "roulette";
                    feed = $"Send {gift} to spin Russian Roulette";
                    winWedge = "BANG";
                    mode = "spins";
                    guaranteed = $"Every {gift} = 1 pull of the trigger";
                    break;
                default:
                    scene = "shock";
                    feed = $"Send {gift} for a {strength} {action.ToLowerInvariant()} ({cfg.TriggerDurationSeconds:0.#}s)";
                    winWedge = strength;
                    mode = "hits";
                    guaranteed = cfg.RandomIntensity ? null : $"Every {gift} = {strength} {action.ToLowerInvariant()}";
                    break;
            }

            string underLimit = cfg.MaxTriggersPerWindow > 0
                ? $"max {cfg.MaxTriggersPerWindow} {mode} this window"
                : $"no limit on {mode}";

            return new Item(feed, scene, wheel, winWedge, underLimit, mode, "Ends in",
                cfg.DisplayName.ToUpperInvariant(), cfg.MaxTriggersPerWindow, guaranteed);
        }
    }
}
