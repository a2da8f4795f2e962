/*
 * Defines an immutable snapshot of the booth's phase with optional countdown, shot progress, error
 * and status text, plus an offline exception with a fixed message.
 */
namespace SelnoTia.Core.Session;

public sealed class BoothOfflineException : Exception
{
    public BoothOfflineException() : base("offline") { }
}

public sealed record BoothPhaseState(
    BoothPhase Phase,
    int? CountdownTick = null,
    int? ShotIndex = null,
    int? ShotTotal = null,
    string? ErrorMessage = null,
    string? AiStatus = null)
{
    /// <summary>
    /// One shared Idle instance with every optional field null; callers derive other states from it
    /// with `with` expressions.
    /// </summary>
    public static BoothPhaseState AttractState { get; } = new(BoothPhase.Idle);
}
