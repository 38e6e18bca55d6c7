/*
 * Snapshot of the hub's current step: the object whose status it follows, plus the status and
 * error copied from it when the stage was made. A null source means a stage with nothing to
 * follow, which is Ready by default; the factory methods build faulted stages with an optional
 * message.
 */
using System;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    internal sealed partial class DynamicQuoteHub
    {
        private struct Stage
        {
            public readonly WithSynchronizationStatus   StatusSource;
            public readonly SynchronizationStatus Status;
            public readonly String                  ErrorMessage;


            private Stage( WithSynchronizationStatus statusSource,
                           SynchronizationStatus?     status       = null,
                           String                     errorMessage = null )
            {
                this.StatusSource = statusSource;
                // An explicit status takes precedence; otherwise the source's status is copied
                // now, so later changes in the source are seen only through Update or a new Stage.
                this.Status = status ?? ( statusSource != null
                                                  ? statusSource.Status
                                                  : SynchronizationStatus.Ready );
                // An explicit message takes precedence over the source's message.
                this.ErrorMessage = errorMessage ?? this.StatusSource?.ErrorMessage;
            }

            public Stage Update()
            {
                return new Stage( this.StatusSource );
            }


            /// <summary>
            /// Never returns null, even though the return type is nullable.
            /// </summary>
            public static Stage? From( WithSynchronizationStatus statusSource ) =>
                    new Stage( statusSource );

            public static Stage FromError( WithSynchronizationStatus statusSource,
                                           String                     errorMessage = null ) =>
                    new Stage( statusSource,
                               SynchronizationStatus.Faulted,
                               errorMessage );

            public static Stage GenericError( String errorMessage = null ) =>
                    new Stage( null,
                               SynchronizationStatus.Faulted,
                               errorMessage );
        }
    }
}
