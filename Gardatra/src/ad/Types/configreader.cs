/*
 * Holds a shared static AppSettingsConfigReader created once when the class initializes, plus a
 * serializable wrapper that adapts any string-keyed FastFunc.
 */
namespace ad.Types
{
    using System;
    using System.Configuration;
    using Microsoft.FSharp.Core;
    using Storm.Types.Configuration;

    internal class configreader
    {
        internal static nint _init;

        internal static readonly global::Storm.Types.Configuration.ConfigReader configReader = new Storm.Types.Configuration.ConfigReaderImpl.AppSettingsConfigReader();
        
        
        /// <summary>
        /// Invoke adds no behaviour of its own, so results and exceptions come straight from the
        /// wrapped function.
        /// </summary>
        [Serializable()] internal class Forwarder<T> : FastFunc<string, T> {
            public FastFunc<string, T> func;
            
            public Forwarder(FastFunc<string, T> func){
                this.func = func;
            }
            public override T Invoke( string name) {
                return this.func.Invoke(name);
            }
        }
    }

}
