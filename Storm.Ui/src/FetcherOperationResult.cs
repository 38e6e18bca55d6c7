/*
 * Models a fetch outcome as one of four nested sealed subclasses, told apart by type; of these,
 * only Error carries data, namely the causing exception.
 */
namespace Storm.Ui
{
    public abstract class FetcherOperationResult
    {
        protected FetcherOperationResult() { }

        public sealed class Success : FetcherOperationResult { }
        public sealed class Failure : FetcherOperationResult { }
        public sealed class Canceled : FetcherOperationResult { }

        public sealed class Error : FetcherOperationResult
        {
            public System.Exception Exception { get; }
            public Error(System.Exception exception) => Exception = exception;
        }
    }

}
