/*
 * Holds the filter predicates for the chat, command, mapping and gift catalog views, along with
 * the gift catalog's JSON cache in the app data folder. A cache load normalises each entry, then
 * on the dispatcher replaces the catalog and rebuilds the category list. It then calls
 * RebuildCatalogDedupe, whose duplicate set FilterGiftCatalog consults on the sort refresh that
 * follows. Saving takes a snapshot of the catalog on the dispatcher thread and writes it through a
 * temporary file that replaces the cache.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FenroDex.Models;
using FenroDex.Services;
using WpfApplication = System.Windows.Application;
using WpfKeyboard = System.Windows.Input.Keyboard;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // Catalog lookups rebuilt by RebuildCatalogDedupe; ids of duplicate catalog entries are hidden.
    private Dictionary<int, string> _catalogHashById = new();
    private Dictionary<int, string> _catalogNameById = new();
    /// <summary>
    /// This set is cleared and refilled in place, while the three lookup dictionaries are swapped
    /// for new instances on each rebuild.
    /// </summary>
    private readonly HashSet<int> _duplicateGiftIds = new();

    /// <summary>
    /// Rejects anything that is not a ChatItem. The mods-only switch applies before the search, so
    /// a search cannot bring back non-mod lines. The search lowercases both sides and matches
    /// inside the username or the message; a blank query accepts every remaining item.
    /// </summary>
    private bool FilterChat(object obj)
    {
        if (obj is not ChatItem item)
        {
            return false;
        }

        if (OnlyMods && !item.IsMod)
        {
            return false;
        }

        var query = ChatSearchText?.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        query = query.ToLowerInvariant();
        return item.Username.ToLowerInvariant().Contains(query) ||
            item.Message.ToLowerInvariant().Contains(query);
    }

    /// <summary>
    /// Case-insensitive substring match on either the command text or its label; a blank or
    /// whitespace query shows every command.
    /// </summary>
    private bool FilterCommands(object obj)
    {
        if (obj is not ChatCommand item)
        {
            return false;
        }

        var query = CommandSearchText?.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        return item.Command.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            item.Label.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches the gift name or the action type without regard to case; a blank query shows every
    /// mapping.
    /// </summary>
    private bool FilterMappings(object obj)
    {
        if (obj is not GiftMappingRule item)
        {
            return false;
        }

        var query = MappingSearchText?.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        return item.GiftName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            item.ActionType.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only entries with a positive id take part. Name and cost keep the first value seen per id,
    /// while the hash keeps the last. For each trimmed, case-insensitive image hash the lowest id
    /// is kept and every other id is marked duplicate. Example: ids 5, 9, 2 sharing one hash give 5
    /// kept, then 9 marked, then 2 kept and 5 marked.
    /// </summary>
    private void RebuildCatalogDedupe()
    {
        // Clearing first lets an id that no longer collides become visible again.
        _duplicateGiftIds.Clear();
        var bestByHash = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var hashById = new Dictionary<int, string>(GiftCatalogItems.Count);
        var nameById = new Dictionary<int, string>(GiftCatalogItems.Count);
        var costById = new Dictionary<int, int>(GiftCatalogItems.Count);

        foreach (var item in GiftCatalogItems)
        {
            if (item.GiftId > 0 && !string.IsNullOrEmpty(item.Name))
            {
                nameById.TryAdd(item.GiftId, item.Name);
            }

            if (item.GiftId > 0 && item.DiamondCost > 0)
            {
                costById.TryAdd(item.GiftId, item.DiamondCost);
            }

            var hash = item.ImageHash?.Trim();
            if (string.IsNullOrEmpty(hash) || item.GiftId <= 0)
            {
                continue;
            }

            // Stored lowercased, though the bestByHash comparison already ignores case.
            hashById[item.GiftId] = hash.ToLowerInvariant();
            if (!bestByHash.TryGetValue(hash, out var existingId))
            {
                bestByHash[hash] = item.GiftId;
                continue;
            }

            var lo = Math.Min(existingId, item.GiftId);
            var hi = Math.Max(existingId, item.GiftId);
            bestByHash[hash] = lo;
            _duplicateGiftIds.Add(hi);
        }

        // The lookups are replaced whole after the loop rather than edited while being built.
        _catalogHashById = hashById;
        _catalogNameById = nameById;
        _catalogCostById = costById;
        // Wheel prize summaries are refreshed here so they read the names and costs just rebuilt.
        RefreshWheelPrizeSummaries();
    }

    /// <summary>
    /// Checks run cheapest first: type, duplicate id, minimum cost (off when GiftMinDiamonds is 0
    /// or less), category ("All" matches any), then the text search. The query "10" matches a name
    /// containing "10", id 1002 or cost 100, because id and cost are searched as invariant-culture
    /// digit strings.
    /// </summary>
    private bool FilterGiftCatalog(object obj)
    {
        if (obj is not GiftCatalogItem item)
        {
            return false;
        }

        if (_duplicateGiftIds.Contains(item.GiftId))
        {
            return false;
        }

        if (GiftMinDiamonds > 0 && item.DiamondCost < GiftMinDiamonds)
        {
            return false;
        }

        if (!string.Equals(SelectedGiftCategory, "All", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(item.Category, SelectedGiftCategory, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var query = GiftSearchText?.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        query = query.ToLowerInvariant();
        return item.Name.ToLowerInvariant().Contains(query) ||
            item.GiftId.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(query, StringComparison.OrdinalIgnoreCase) ||
            item.DiamondCost.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps exactly one sort key, replacing any earlier one; Refresh then re-runs both the sort
    /// and FilterGiftCatalog.
    /// </summary>
    private void ApplyGiftSort()
    {
        GiftCatalogView.SortDescriptions.Clear();
        GiftCatalogView.SortDescriptions.Add(new SortDescription(_giftSortProperty, _giftSortDirection));
        GiftCatalogView.Refresh();
    }

    /// <summary>
    /// Seeds a single Rose rule only when no mapping exists, so user rules are never overwritten;
    /// the export command is then told to re-query whether it can run.
    /// </summary>
    private void EnsureDefaultMapping()
    {
        if (GiftMappings.Count > 0)
        {
            return;
        }

        GiftMappings.Add(new GiftMappingRule
        {
            GiftName = "Rose",
            ActionType = "Shock",
            Intensity = 20,
            DurationSeconds = 1.5,
            Label = "Rose zap",
            IsEnabled = true
        });
        ExportMappingsCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A missing cache file is not an error and leaves the current catalog untouched.
    /// </summary>
    private async Task LoadGiftCatalogCacheAsync()
    {
        var cachePath = Path.Combine(GetAppDataFolder(), "gift-catalog-cache.json");
        if (!File.Exists(cachePath))
        {
            return;
        }

        try
        {
            var json = await File.ReadAllTextAsync(cachePath).ConfigureAwait(false);
            // A JSON literal null deserialises to null and becomes an empty list, which still
            // clears the catalog below.
            var cachedItems = JsonSerializer.Deserialize<List<GiftCatalogCacheEntry>>(json, GiftCatalogCacheJsonOptions)
                ?? new List<GiftCatalogCacheEntry>();

            // Normalises each entry: the name falls back to GiftName and then to "Gift", negative
            // ids and costs clamp to 0, a blank category becomes "General", and blank image fields
            // become null. An entry with id -4, an empty Name and GiftName " Rose " becomes id 0
            // named "Rose", which the dedupe lookups then skip.
            var items = cachedItems.Select(item =>
            {
                var name = string.IsNullOrWhiteSpace(item.Name) ? item.GiftName : item.Name;
                return new GiftCatalogItem
                {
                    GiftId = Math.Max(0, item.GiftId),
                    Name = string.IsNullOrWhiteSpace(name) ? "Gift" : name.Trim(),
                    DiamondCost = Math.Max(0, item.DiamondCost),
                    Category = string.IsNullOrWhiteSpace(item.Category) ? "General" : item.Category.Trim(),
                    ImageUrl = string.IsNullOrWhiteSpace(item.ImageUrl) ? null : item.ImageUrl,
                    ImageHash = string.IsNullOrWhiteSpace(item.ImageHash) ? null : item.ImageHash
                };
            }).ToArray();

            // ConfigureAwait(false) may leave this method off the UI thread, so every collection
            // and property change is marshalled back through the dispatcher.
            await _dispatcher.InvokeAsync(() =>
            {
                GiftCatalogItems.ReplaceAll(items);
                GiftCategories.Clear();
                GiftCategories.Add("All");
                foreach (var category in items.Select(i => i.Category).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!GiftCategories.Contains(category))
                    {
                        GiftCategories.Add(category);
                    }
                }

                if (!GiftCategories.Contains(SelectedGiftCategory))
                {
                    SelectedGiftCategory = "All";
                }

                // An empty cache keeps whatever status text was already shown.
                if (GiftCatalogItems.Count > 0)
                {
                    GiftCatalogStatus = $"Loaded {GiftCatalogItems.Count} cached gifts.";
                }

                OnPropertyChanged(nameof(GiftCatalogItems));
                // The dedupe rebuild comes before ApplyGiftSort because the refresh there filters
                // with the duplicate set.
                RebuildCatalogDedupe();
                ApplyGiftSort();
                BackfillMappingGiftIdsFromCatalog();
                BackfillMappingHashesFromCatalog();
                RestoreBlankGiftNamesFromCatalog();
            });
        }
        catch (Exception ex)
        {
            // Read, parse or update failures are reported here instead of propagating to the
            // caller.
            await _dispatcher.InvokeAsync(() =>
            {
                GiftCatalogStatus = "Failed to load cached gifts.";
                StatusMessage = "Gift cache load failed: " + ex.Message;
            });
        }
    }

    private async Task SaveGiftCatalogCacheAsync()
    {
        try
        {
            List<GiftCatalogCacheEntry> snapshot;
            // The catalog is read only on the dispatcher thread, either directly when already on
            // it or through InvokeAsync otherwise.
            if (_dispatcher.CheckAccess())
            {
                snapshot = GiftCatalogItems.Select(item => new GiftCatalogCacheEntry
                {
                    GiftId = item.GiftId,
                    Name = item.Name,
                    DiamondCost = item.DiamondCost,
                    Category = item.Category,
                    ImageUrl = item.ImageUrl,
                    ImageHash = item.ImageHash
                }).ToList();
            }
            else
            {
                snapshot = await _dispatcher.InvokeAsync(() => GiftCatalogItems.Select(item => new GiftCatalogCacheEntry
                {
                    GiftId = item.GiftId,
                    Name = item.Name,
                    DiamondCost = item.DiamondCost,
                    Category = item.Category,
                    ImageUrl = item.ImageUrl,
                    ImageHash = item.ImageHash
                }).ToList());
            }

            var cachePath = Path.Combine(GetAppDataFolder(), "gift-catalog-cache.json");
            Directory.CreateDirectory(GetAppDataFolder());
            var json = JsonSerializer.Serialize(snapshot, GiftCatalogCacheJsonOptions);
            // Writing to a .tmp file and then moving it over the cache means an interrupted write
            // leaves the previous cache file whole rather than half-written.
            var tempPath = cachePath + ".tmp";
            await File.WriteAllTextAsync(tempPath, json).ConfigureAwait(false);
            File.Move(tempPath, cachePath, overwrite: true);
        }
        catch
        {
            // Ignore cache write failures.
        }
    }
}
