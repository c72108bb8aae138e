namespace FenroDex.Services.BattleTwists
{
	/// <summary>How a battle ended for this side.</summary>
	public enum BattleResultKind
	{
		Won,
		Lost,
		Draw,
	}
}
