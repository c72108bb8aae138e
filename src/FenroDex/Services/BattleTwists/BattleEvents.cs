using System;
using System.Collections.Generic;

namespace FenroDex.Services.BattleTwists
{
	/// <summary>The live read of a battle.</summary>
	public sealed record BattleSnapshot(
		string BattleId,
		BattleAnchor Me,
		BattleAnchor? Opponent,
		bool OneVsOne,
		int MyScore,
		int TheirScore,
		bool ScoresKnown,
		DateTime StartedUtc,
		int DurationSeconds,
		IReadOnlyList<BattleGifter> MyTopGifters,
		int BonusMultiplier,
		DateTime BonusEndsUtc)
	{
		/// <summary>
		/// Read against the clock on every access, so it turns false once BonusEndsUtc passes; a
		/// multiplier of 1 or less never counts.
		/// </summary>
		public bool BonusActive => BonusMultiplier > 1 && DateTime.UtcNow < BonusEndsUtc;

		/// <summary>-1 means I'm losing, 0 level, 1 winning. Only meaningful when the scores are known.</summary>
		public int Leader => ScoresKnown ? Math.Sign(MyScore - TheirScore) : 0;
	}

	/// <summary>
	/// Opponent stays nullable, as in BattleSnapshot.
	/// </summary>
	public sealed record BattleEnded(string BattleId, BattleResultKind Result, int MyScore, int TheirScore, BattleAnchor? Opponent);
}
