namespace MelveLia.Crypto;

/// <summary>
/// The browser connections held open for Auto-Type's page checks. A paired extension sends
/// <c>autotype</c> and is not answered until Auto-Type asks which page is in front; its reply is
/// the next <c>autotype</c> request, with the focused tab's origin when that is a website.
/// </summary>
public sealed class NativeHostAutoTypeListeners
{
    /// <summary>How long Auto-Type waits for the browsers to say which page is in front.</summary>
    public static TimeSpan AnswerWait { get; } = TimeSpan.FromMilliseconds(800);

    private readonly List<Listener> _open = [];

    /// <summary>A browser's answer: the focused tab's origin, null when it is not a website.</summary>
    public sealed record Tab(string? Origin);

    /// <summary>Holds one connection. Only while <paramref name="trusted"/> is it asked;
    /// <paramref name="answered"/> hears each answer it gives.</summary>
    public Listener Open(Func<bool> trusted, Action<Tab> answered)
    {
        var listener = new Listener(this, trusted, answered);
        lock (_open) _open.Add(listener);
        return listener;
    }

    /// <summary>Asks every trusted browser which page is in front, and gives the answers that came
    /// within <paramref name="wait"/>.</summary>
    public async Task<IReadOnlyList<Tab>> AskAsync(TimeSpan wait)
    {
        Task<Tab>[] answers;
        // Trust is checked at asking time, under the list's lock. A connection that loses trust
        // stops being asked without being closed.
        lock (_open) answers = [.. _open.Where(l => l.Trusted()).Select(l => l.Ask())];
        // Task.WhenAny never throws, so a canceled or failed answer just goes unreported.
        await Task.WhenAny(Task.WhenAll(answers), Task.Delay(wait)).ConfigureAwait(false);
        // An answer that comes after the wait is left out here. Its connection's callback still
        // hears it.
        return [.. answers.Where(a => a.IsCompletedSuccessfully).Select(a => a.Result)];
    }

    public sealed class Listener
    {
        private readonly NativeHostAutoTypeListeners _owner;
        private readonly Action<Tab> _answered;
        private readonly object _gate = new();
        private TaskCompletionSource _asked = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private TaskCompletionSource<Tab>? _answer;

        internal Listener(NativeHostAutoTypeListeners owner, Func<bool> trusted, Action<Tab> answered)
        {
            _owner = owner;
            Trusted = trusted;
            _answered = answered;
        }

        internal Func<bool> Trusted { get; }

        internal Task<Tab> Ask()
        {
            lock (_gate)
            {
                // A question still unanswered is reused, so asking twice before the browser
                // replies shares one answer.
                _answer ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
                // This releases a waiting Hold. If none is waiting yet, the next Hold returns at
                // once.
                _asked.TrySetResult();
                return _answer.Task;
            }
        }

        /// <summary>Takes the request as the answer to a question asked, then waits for the next
        /// question; the reply asks the extension again.</summary>
        public string Hold(NativeHostRequest.AutoType request, CancellationToken cancel)
        {
            Task asked;
            lock (_gate)
            {
                // A request counts as an answer only when a question is pending. The first request
                // after connecting only waits.
                if (_answer is { } pending)
                {
                    _answer = null;
                    var tab = new Tab(request.Origin);
                    pending.TrySetResult(tab);
                    _answered(tab);
                }
                asked = _asked.Task;
            }
            // This blocks the calling thread until a question comes. Cancelling throws
            // OperationCanceledException.
            asked.Wait(cancel);
            // A fresh signal, so the next Hold waits for a new question instead of passing
            // straight through.
            lock (_gate) _asked = new(TaskCreationOptions.RunContinuationsAsynchronously);
            return """{"type":"autotype"}""";
        }

        public void Close()
        {
            lock (_owner._open) _owner._open.Remove(this);
            // A pending answer is canceled so AskAsync drops it rather than waiting out the full
            // time.
            lock (_gate) _answer?.TrySetCanceled();
        }
    }
}
