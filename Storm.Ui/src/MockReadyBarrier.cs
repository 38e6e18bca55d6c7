/*
 * Barrier that is Ready from construction, with Results being the source converted lazily; Start
 * only raises the status change so listeners see Ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ellevo.Data;


namespace Storm.Ui
{
    internal class MockReadyBarrier<S, X, R> : GenericBarrier<S, R>
    {

		public MockReadyBarrier(IEnumerable< X> sourceList, Func<X, R> converter)
        {
            this._status = SynchronizationStatus.Ready;
            this.Results = sourceList.Select(converter);
        }

        public override void Start()
        {
            this.FireStatusPropertyChange();
        }
    }
}
