using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FenroDex.Models;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel
{
    // Lists every known shocker for a rage slot; a shocker is ticked when the
    // slot targets all shockers or this one by label, and is not excluded.
    private void FillRageShockerChoices(ObservableCollection<RageShockerChoice> list, int slot, string target, List<int> excluded)
    {
        list.Clear();

        // Ids of zero or below are left out.
        foreach (var shocker in PiShockShockers.Where(s => s.ShockerId > 0))
        {
            // A blank target counts the same as "All", so an unset slot ticks every shocker.
            var targeted = string.IsNullOrWhiteSpace(target)
                || string.Equals(target, "All", StringComparison.OrdinalIgnoreCase)
                || string.Equals(shocker.Label, target, StringComparison.OrdinalIgnoreCase);

            var label = string.IsNullOrWhiteSpace(shocker.Label) ? $"Shocker {shocker.ShockerId}" : shocker.Label;

            // Disabled shockers stay listed and tickable; only the label marks them.
            if (shocker.IsDisabled)
                label += " (disabled in Settings)";

            list.Add(new RageShockerChoice(
                shocker.ShockerId,
                label,
                targeted && !excluded.Contains(shocker.ShockerId),
                () => OnRageShockersTicked(slot)));
        }
    }

    // Fills in a missing gift name from its id and records what was restored.
    private static void RestoreNameFromId(string where, int id, string name, Action<string> set, IReadOnlyDictionary<int, string> byId, List<string> restored)
    {
        // Only a blank name with a positive, known id is filled; an existing name is never
        // overwritten.
        if (id <= 0 || !string.IsNullOrWhiteSpace(name) || !byId.TryGetValue(id, out var found))
            return;

        set(found);
        restored.Add(where + " → " + found);
    }
}
