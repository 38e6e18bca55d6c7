using System.Configuration;
using Microsoft.FSharp.Core;

namespace Storm.Types.Configuration
{
    // Reads the tool's settings (appSettings) by name, each through the parser given.
    public abstract class ConfigReader
    {
        public abstract FastFunc<string, T> Setting<T>(FastFunc<string, T> parse);
    }

    public class ConfigReaderImpl
    {
        internal sealed class AppSettingsConfigReader : ConfigReader
        {
            public override FastFunc<string, T> Setting<T>(FastFunc<string, T> parse)
            {
                return new ad.Types.configreader.Forwarder<T>(new ReadSetting<T>(parse));
            }
        }

        internal sealed class ReadSetting<T> : FastFunc<string, T>
        {
            private readonly FastFunc<string, T> parse;

            public ReadSetting(FastFunc<string, T> parse)
            {
                this.parse = parse;
            }

            public override T Invoke(string name)
            {
                return this.parse.Invoke(ConfigurationManager.AppSettings[name]);
            }
        }
    }
}
