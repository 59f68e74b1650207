namespace ValmeTor.Internals;

/// <summary>
/// Values of a transceiver's pollPauseSubmitState: 0 idle, 1 pause requested.
/// </summary>
static class PollPauseSubmitState
{
    public const int None = 0, Request = 1;
}
