using System;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Called when a reference-counted object's count reaches zero. Returns <c>true</c> to release it now;
    /// <c>false</c> when the owner keeps it (parks it) and calls <paramref name="releaseAction"/> itself later.
    /// </summary>
    public delegate bool ReleasingCallback(Action releaseAction);
}
