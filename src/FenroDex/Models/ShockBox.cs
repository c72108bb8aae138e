/*
 * Holds the Shock Box game's settings together with the one method that brings them into range.
 * Callers set properties and then call Normalize, which clamps each timing and count into a fixed
 * range, defaults a missing wheel list and migrates an old overlay height once. It then returns
 * the same instance. EverydayCases and HasBuyInGift are computed on each read, so they track the
 * current counts and gift fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenroDex.Models;
//Shock Box game models.

public sealed class ShockBoxConfig
{
    public const int CaseCount = 16; //fixed 2×8 grid

    public bool Enabled { get; set; }
    public bool DryRun { get; set; }
    /// Gift id of the buy-in gift. 0 = not yet chosen.
    public int BuyInGiftId { get; set; }
    public string BuyInGiftName { get; set; } = string.Empty;
    /// True once a buy-in gift has been chosen at least once.
    public bool HasBuyInGift => BuyInGiftId > 0 || !string.IsNullOrWhiteSpace(BuyInGiftName);
    public int LineSize { get; set; } = 3;
    public bool ChatDecides { get; set; }
    public int SecondsBetweenGames { get; set; } = 10;
    public int PickSeconds { get; set; } = 30;
    public int OpenSeconds { get; set; } = 15;
    public int VoteSeconds { get; set; } = 8;
    public int OfferSeconds { get; set; } = 20;
    public int FinalSeconds { get; set; } = 20;
    public int ResultsSeconds { get; set; } = 12;
    /// <summary>Shock (sustained vibration) length per punisher round, in
    /// seconds (1–15).</summary>
    public double OfferShockSeconds { get; set; } = 2.0;
    public int OfferMinPercent { get; set; } = 5;

    public int BigCases { get; set; } = 1;
    public int MediumCases { get; set; } = 3;
    public int SafeCases { get; set; } = 2;
    /// <summary>
    /// This is whatever the other three counts leave of the 16 cases; with the defaults, 16 − 1 − 3
    /// − 2 = 10. After Normalize those three sum to at most 3 + 6 + 4 = 13, so this stays at 3 or
    /// more.
    /// </summary>
    public int EverydayCases => CaseCount - BigCases - MediumCases - SafeCases;

    public List<int> MedWheels { get; set; }
    public bool BigRage3 { get; set; } = true;
    public bool BigRage2 { get; set; } = true;
    public bool BigOpenSeason { get; set; } = true;
    public bool BigTriggerHappy { get; set; } = true;
    public bool MedRage1 { get; set; } = true;
    public bool MedRoulette { get; set; } = true;
    public bool MedDoubleTrouble { get; set; } = true;

    public bool DayMappings { get; set; } = true;
    public bool DaySounds { get; set; }
    public bool DayTens { get; set; } = true;
    public bool DayJumpscares { get; set; } = true;

    public int OverlayHeight { get; set; } = 1150;
    public int LayoutVersion { get; set; }
    public bool KeepClear { get; set; } = true;
    /// <summary>Backdrop opacity (0–100%) — the dark panel behind the
    /// rectangle; the tiles and shock cards stay solid above it.</summary>
    public int BackdropPercent { get; set; } = 90;

    /// <summary>
    /// Normalize changes this instance in place and returns it for chaining. A second run leaves
    /// the values as they are, because the migration raises LayoutVersion to 3.
    /// </summary>
    public ShockBoxConfig Normalize()
    {
        BuyInGiftName ??= string.Empty;
        if (BuyInGiftId < 0) BuyInGiftId = 0;
        LineSize = Math.Clamp(LineSize, 0, 10);
        SecondsBetweenGames = Math.Clamp(SecondsBetweenGames, 3, 600);
        PickSeconds = Math.Clamp(PickSeconds, 5, 120);
        OpenSeconds = Math.Clamp(OpenSeconds, 5, 120);
        VoteSeconds = Math.Clamp(VoteSeconds, 4, 60);
        OfferSeconds = Math.Clamp(OfferSeconds, 5, 120);
        FinalSeconds = Math.Clamp(FinalSeconds, 5, 120);
        ResultsSeconds = Math.Clamp(ResultsSeconds, 5, 60);
        // Non-finite values such as NaN or infinity reset to 2.0. Other values are rounded to one
        // decimal before clamping, so 0.04 rounds to 0.0 and is then raised to 1.
        OfferShockSeconds = double.IsFinite(OfferShockSeconds)
            ? Math.Clamp(Math.Round(OfferShockSeconds, 1), 1, 15)
            : 2.0;
        OfferMinPercent = Math.Clamp(OfferMinPercent, 1, 50);
        BigCases = Math.Clamp(BigCases, 1, 3);
        MediumCases = Math.Clamp(MediumCases, 0, 6);
        SafeCases = Math.Clamp(SafeCases, 0, 4);
        // A null list becomes {1, 3}. Otherwise non-positive entries are dropped, duplicates
        // removed and the rest sorted, so {3, 0, 1, 3} becomes {1, 3}. A list with only
        // non-positive entries ends up empty, not defaulted.
        MedWheels = (MedWheels ?? new List<int> { 1, 3 })
            .Where(i => i > 0).Distinct().OrderBy(i => i).ToList();
        if (LayoutVersion < 3)
        {
            //first migration only — 540/620 were the old auto-size defaults
            //and now read as "old saved settings"
            if (OverlayHeight is 540 or 620)
                OverlayHeight = 1150;
            LayoutVersion = 3;
        }
        // The clamp runs after the migration, so a migrated 1150 is kept, while 1300 drops to 1200
        // and 500 rises to 600.
        OverlayHeight = Math.Clamp(OverlayHeight, 600, 1200);
        BackdropPercent = Math.Clamp(BackdropPercent, 0, 100);
        return this;
    }
}
