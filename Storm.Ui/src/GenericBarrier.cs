using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ellevo.Data;

namespace Storm.Ui
{
    /// <summary>
    /// An asynchronous step that turns its sources into results: <see cref="Start"/> begins the work, and the step
    /// raises <see cref="PropertyChanged"/> for <see cref="Status"/> (and <see cref="ErrorMessage"/>) when it ends.
    /// Steps chain (<see cref="ChainedBarrier{S,X,Y,R}"/>) or combine (<see cref="CombinedBarrier{S,X,R}"/>).
    /// </summary>
    public abstract class GenericBarrier<S, R> : WithSynchronizationStatus, IDisposable
    {
        protected SynchronizationStatus _status;
        protected string _errorMessage;
        protected IEnumerable<S> _sourceList;

        protected GenericBarrier()
        {
        }

        protected GenericBarrier(IEnumerable<S> sourceList)
        {
            _sourceList = sourceList;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IEnumerable<S> Sources
        {
            get => _sourceList;
            set => _sourceList = value;
        }

        public IEnumerable<R> Results { get; protected set; }

        public SynchronizationStatus Status => _status;

        public string ErrorMessage => _errorMessage;

        public abstract void Start();

        public virtual void Dispose()
        {
            PropertyChanged = null;
        }

        protected void FireStatusPropertyChange()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }

        protected void FireErrorMessagePropertyChange()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
        }
    }
}
