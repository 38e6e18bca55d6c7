/*
 * Immutable result of an Avalanche structured request. It holds either a list of result sets with
 * Success status, or a status and message with no result sets and an optional exception. Callers
 * read Status first, then index or enumerate the result sets. Count is zero for every status-only
 * instance.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;


namespace Ellevo.Connectivity.AvalancheClient.Structured
{
    public readonly struct AvalancheStructuredResponse : IEnumerable<ResultSet>
    {
        readonly ResultSet[] _resultSets;

        /// <summary>
        /// Status-only constructor: a null message becomes empty, and the result sets are always
        /// the shared empty array, so Count is 0.
        /// </summary>
        public AvalancheStructuredResponse(AvalancheStructuredResponseStatus status, string statusMessage, System.Exception exception = null)
        {
            Status = status;
            Message = statusMessage ?? string.Empty;
            _resultSets = EmptyArray<ResultSet>.Instance;
            Exception = exception;
        }

        /// <summary>
        /// Always marks Success. A null message becomes "Success" and null result sets become the
        /// shared empty array.
        /// </summary>
        public AvalancheStructuredResponse(ResultSet[] resultSets, string statusMessage = null)
        {
            Status = AvalancheStructuredResponseStatus.Success;
            Message = statusMessage ?? "Success";
            _resultSets = resultSets ?? EmptyArray<ResultSet>.Instance;
            Exception = null;
        }

        public AvalancheStructuredResponse(IEnumerable<ResultSet> resultSets, string statusMessage)
            : this(resultSets?.ToArray(), statusMessage)
        {
        }

        public AvalancheStructuredResponseStatus Status { get; }

        public string Message { get; }

        public System.Exception Exception { get; }

        public int Count => _resultSets.Length;

        public ResultSet this[int index] => _resultSets[index];

        public IEnumerator<ResultSet> GetEnumerator()
        {
            // The cast selects the array's generic IEnumerable<ResultSet> enumerator instead of
            // the non-generic one.
            return ((IEnumerable<ResultSet>)_resultSets).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _resultSets.GetEnumerator();
        }

        public static readonly AvalancheStructuredResponse SuccessEmpty = new AvalancheStructuredResponse(
            AvalancheStructuredResponseStatus.Success,
            "Success",
            null);

        public static readonly AvalancheStructuredResponse FailedEmpty = new AvalancheStructuredResponse(
            AvalancheStructuredResponseStatus.GeneralError,
            string.Empty,
            null);
    }
}
