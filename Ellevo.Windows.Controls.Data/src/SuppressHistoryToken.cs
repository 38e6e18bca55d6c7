/*
 * Suppresses history on the parent when constructed and releases it on Dispose, running the save
 * action only if that release leaves no suppression active.
 */
using System;

namespace Ellevo.Windows.Controls.Data;

internal readonly struct SuppressHistoryToken : IDisposable
{
    private readonly IHistorySuppressable _parent;
    private readonly Action? _saveAction;

    public SuppressHistoryToken(IHistorySuppressable parent, bool staticCondition, Action? saveAction)
    {
        _parent = parent;
        _parent.SuppressHistory();

        if (staticCondition)
            _saveAction = saveAction;
        else
            _saveAction = null;
    }

    public void Dispose()
    {
        _parent.UnsuppressHistory();
        // Checked after unsuppressing, so with nested tokens only the outermost dispose saves:
        // depth 2 to 1 skips the action, 1 to 0 runs it.
        if (!_parent.IsHistorySuppressed)
            _saveAction?.Invoke();
    }
}
