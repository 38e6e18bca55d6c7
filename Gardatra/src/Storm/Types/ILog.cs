using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Storm.Types
{
    // A log source: the trigger that posts a message and the event that hands it on.
    public interface ILog
    {
        Microsoft.FSharp.Core.Tuple<FastFunc<LogMessage, Unit>, IEvent<LogMessage>> LogEvt { get; }
    }
}
