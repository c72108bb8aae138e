namespace FenroDex.Models;

/// <summary>
/// A roulette round decided in advance (the shared revolver): how many chambers, the one the
/// hammer lands on, whether it fires, and which chambers hold a round.
/// </summary>
public sealed record RevolverShot(int Chambers, int Landed, bool Bang, int[] Loaded);
