/*
 * The steps a booth session moves through, plus Error.
 */
namespace SelnoTia.Core.Session;

public enum BoothPhase
{
    Idle,
    ChoosingMode,
    ChoosingPrompt,
    Countdown,
    Processing,
    Reviewing,
    AiFinishing,
    Preview,
    Error,
}
