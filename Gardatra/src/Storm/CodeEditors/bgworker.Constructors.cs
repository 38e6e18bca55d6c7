using Storm.Types;

namespace Storm.CodeEditors
{
    internal static partial class bgworker
    {
        internal partial class CompletedHandler<A, B>
        {
            public CompletedHandler(DelegatingBgWorker<A, B> @this)
            {
                this.@this = @this;
            }
        }

        internal sealed partial class LogPostCallback<A, B>
        {
            public LogPostCallback(DelegatingBgWorker<A, B> @this, LogMessage msg)
            {
                this.@this = @this;
                this.msg = msg;
            }
        }

        internal partial class LogRelay<A, B>
        {
            public LogRelay(DelegatingBgWorker<A, B> @this)
            {
                this.@this = @this;
            }
        }

        internal partial class DoWorkHandler<A, B>
        {
            public DoWorkHandler(DelegatingBgWorker<A, B> @this, A arg)
            {
                this.@this = @this;
                this.arg = arg;
            }
        }
    }
}
