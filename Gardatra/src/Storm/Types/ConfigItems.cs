using System;
using System.ComponentModel;
using FSoapBits.Types;

namespace Storm.Types
{
    // Settings of one web service, edited in the main form's property grid.
    [Serializable]
    public sealed class WsConfigItems
    {
        public WsConfigItems(string url, int timeoutMs)
        {
            this.Url = url;
            this.TimeoutMs = timeoutMs;
        }

        [Description("Address the proxy calls")]
        public string Url { get; set; }

        [Description("Call timeout in milliseconds")]
        public int TimeoutMs { get; set; }

        public int GetStructuralHashCode(ref int nRemainingNodes)
        {
            nRemainingNodes--;
            return (this.Url == null ? 0 : this.Url.GetHashCode()) + (this.TimeoutMs << 1);
        }
    }

    // Settings of one web method's output.
    [Serializable]
    public sealed class MiscConfigItems
    {
        public MiscConfigItems(string xslFile)
        {
            this.XslFile = xslFile;
        }

        [Description("XSL the response is run through")]
        public string XslFile { get; set; }

        public int GetStructuralHashCode(ref int nRemainingNodes)
        {
            nRemainingNodes--;
            return this.XslFile == null ? 0 : this.XslFile.GetHashCode();
        }
    }

    // The argument values of a web method and its last call.
    [Serializable]
    public sealed class LastOutput
    {
        public LastOutput(InstanceTypes[] arguments)
        {
            this.Arguments = arguments;
        }

        public InstanceTypes[] Arguments { get; }

        public WebMethodInvoke Invoke { get; set; }

        public int GetStructuralHashCode(ref int nRemainingNodes)
        {
            int res = 0;
            foreach (InstanceTypes argument in this.Arguments)
            {
                if (--nRemainingNodes <= 0)
                {
                    break;
                }
                res = argument.GetStructuralHashCode(ref nRemainingNodes) + (res << 1);
            }
            return res;
        }
    }
}
