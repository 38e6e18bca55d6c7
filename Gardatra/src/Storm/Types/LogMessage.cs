using System;

namespace Storm.Types
{
    public enum LogTypeEnum
    {
        Info = 0,
        Request = 1,
        Response = 2,
        Error = 3,
    }

    [Serializable]
    public sealed class LogMessage
    {
        public LogMessage(LogTypeEnum logType, string text)
        {
            this.LogType = logType;
            this.Text = text;
        }

        public LogTypeEnum LogType { get; }

        public string Text { get; }
    }
}
