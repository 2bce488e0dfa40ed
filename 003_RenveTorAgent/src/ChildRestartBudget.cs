namespace RenveTor.Agent;

/// <summary>
/// Borne les redémarrages automatiques d'un processus enfant supervisé.
///
/// Sans ça, un binaire qui crashe immédiatement fait boucler le superviseur
/// indéfiniment.
/// </summary>
public sealed class ChildRestartBudget
{
    private readonly string _label;
    private readonly int _maxRestarts;
    private readonly TimeSpan _window;
    private readonly TimeSpan _delay;

    private int _restarts;
    private DateTime _windowStart;

    public ChildRestartBudget(string label, int maxRestarts, TimeSpan window, TimeSpan delay)
    {
        _label = label;
        // At least one restart per window is always allowed; zero or negative becomes 1.
        _maxRestarts = Math.Max(1, maxRestarts);
        // A zero or negative window falls back to one minute.
        _window = window <= TimeSpan.Zero ? TimeSpan.FromMinutes(1) : window;
        _delay = delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        _windowStart = DateTime.UtcNow;
    }

    /// <summary>
    /// Décide si le prochain cycle (après un échec) peut relancer l'enfant.
    /// </summary>
    public RestartDecision Consume(DateTime now, bool exempt = false, string? reason = null)
    {
        // Exempt restarts neither count against the budget nor reset the window, and report
        // attempt 0.
        if (exempt)
            return new RestartDecision(true, 0, _maxRestarts, _window, _delay, _label, reason ?? "exempt");

        // The window is fixed, not sliding. With max 3 and a one-minute window, a fourth failure
        // within that minute is refused until a minute has passed since the window started.
        if (now - _windowStart >= _window)
        {
            _windowStart = now;
            _restarts = 0;
        }

        // A refusal leaves the counter unchanged.
        if (_restarts >= _maxRestarts)
            return new RestartDecision(false, _restarts, _maxRestarts, _window, _delay, _label,
                reason ?? "budget_exhausted");

        _restarts++;
        return new RestartDecision(true, _restarts, _maxRestarts, _window, _delay, _label,
            reason ?? "restart");
    }
}

public readonly record struct RestartDecision(
    bool Allowed,
    int Attempt,
    int MaxAttempts,
    TimeSpan Window,
    TimeSpan Delay,
    string Label,
    string Reason);
