namespace MelveLia.Crypto;

// Fill-out drafts the native host parked here to survive a service-worker restart. The
// happy filler is stateless: the popup holds the captured password and a bare fill()
// credential envelope carries it. The cross-store propose (>15 chars or duplicate+) needs
// more: the dialog jumps from Fill through a spinner to Unlock for locked stores, so by the
// time the user unlocks, the worker that was inside getCredential may be gone with its
// pending response port; the retry that performs the real write can dial a brand-new worker.
// These are material the vault itself holds once the propose is answered - the captured
// password and the computed additions/updates - so the cap and the removal on answer keep
// them no riskier than an open popup. FIFO at a fixed capacity, lost on host exit.
public sealed class NativeHostDrafts
{
    public const int Capacity = 50;

    // An opener's draft is either the captured password (the cross-store propose that has to
    // retry) or the full parked decision (a normal propose the vault paused in the browser):
    // (id, origin, password, changes) where Changes is the saved PASSWORD_EMAIL payload -
    // generation and schema invalidation are decided at perform time, same as the warm path.
    // There is no write to park for die*/dismiss (removal IS the work;
    // a retried removal re-verifies against the live vault).
    public sealed record Draft(string Id, string Origin, string Password, string? Changes = null);

    private readonly object _gate = new();
    private readonly LinkedList<Draft> _drafts = new();

    public void Add(string id, string origin, string password, string? changes = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrEmpty(origin);
        ArgumentException.ThrowIfNullOrEmpty(password);
        lock (_gate)
        {
            // Duplicate ids are not replaced. Both stay, and Find and Forget deal with the oldest
            // one.
            _drafts.AddLast(new Draft(id, origin, password, changes));
            while (_drafts.Count > Capacity) _drafts.RemoveFirst();
        }
    }

    public Draft? Find(string? id, string? origin)
    {
        // Origins are compared after parsing, not as text. An origin that does not parse finds
        // nothing and never matches.
        if (string.IsNullOrEmpty(id) || !NativeHostProtocol.TryParsePageOrigin(origin, out var wanted)) return null;
        lock (_gate)
        {
            foreach (var draft in _drafts)
                if (draft.Id == id
                    && NativeHostProtocol.TryParsePageOrigin(draft.Origin, out var was)
                    && was == wanted)
                    return draft;
        }
        return null;
    }

    public void Forget(string id)
    {
        lock (_gate)
        {
            for (var node = _drafts.First; node is not null; node = node.Next)
            {
                if (node.Value.Id == id)
                {
                    _drafts.Remove(node);
                    return;
                }
            }
        }
    }

    public int Count
    {
        get { lock (_gate) return _drafts.Count; }
    }
}
