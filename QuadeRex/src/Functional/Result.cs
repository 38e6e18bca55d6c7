using System;

namespace QuadeRex.Functional
{
    /// <summary>
    /// The value of a step that can fail, or the message of its failure.
    /// </summary>
    public class Result<T>
    {
        internal Result(bool ok, T value, string error)
        {
            Ok = ok;
            Value = value;
            Error = error;
        }

        public bool Ok { get; }

        public T Value { get; }

        public string Error { get; }

        /// <summary>
        /// Goes on with the value, or passes the failure on.
        /// </summary>
        public Result<TResult> Bind<TResult>(Func<T, Result<TResult>> next) =>
            Ok ? next(Value) : Result.Failure<TResult>(Error);

        public void Match(Action<T> onSuccess, Action<string> onFailure)
        {
            if (Ok)
                onSuccess(Value);
            else
                onFailure(Error);
        }
    }

    public static class Result
    {
        public static Result<T> Success<T>(T value) => new Result<T>(true, value, null);

        public static Result<T> Failure<T>(string error) => new Result<T>(false, default, error);
    }
}
