using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Connectivity.IpcClient
{
    public static class ServerSetHelpers
    {
        /// <summary>
        /// Creates a <see cref="ConnectionPointSet"/> object out of a
        /// <see cref="ServerSet"/> object returned by IPCAuthenticate.
        /// Returns null if ServerSet is not specified.
        /// </summary>
        /// <param name="serverSet">A <see cref="ServerSet"/> object to convert from. </param>
        /// <param name="environmentIdOverride">If not null, specifies an envrionment.</param>
        /// <returns>Returns <see cref="ConnectionPointSet"/> or null.</returns>
        public static ConnectionPointSet ToConnectionPointSet(this ServerSet serverSet, string environmentIdOverride = null)
        {
            if (serverSet is null)
                return null;

            string environmentId = environmentIdOverride ?? (serverSet.Environment is null ? (string)null : serverSet.Environment.Value.Id);
            ConnectionPoint[] points = ConnectionPoint.FromServerStrings(serverSet.MtServerStrings);

            if (points != null && points.Any())
            {
                return new ConnectionPointSet(points, environmentId);
            }

            if (!string.IsNullOrEmpty(environmentId) &&
                AsyncServerConnection.GetDefaultConnectionPointSet(environmentIdOverride ?? serverSet.Environment?.Id) is ConnectionPointSet fallbackSet &&
                fallbackSet != null)
            {
                return fallbackSet;
            }

            return null;
        }

        /// <summary>
        /// Creates a <see cref="ConnectionPointSet"/> object out of a
        /// <see cref="ServerSet"/> object returned by IPCAuthenticate.
        /// Falls back to the given list of connection points
        /// if ServerSet is not specified or doesn't contain info 
        /// about connection points.
        /// </summary>
        /// <param name="serverSet">A <see cref="ServerSet"/> object to convert from.</param>
        /// <param name="fallbackConnectionPoints">A list of default connection points to use if <paramref name="serverSet"/> doesn't contain connection points info.</param>
        /// <param name="environmentIdOverride">If not null, specifies an envrionment.</param>
        /// <returns>A <see cref="ConnectionPointSet"/> or null.</returns>
        public static ConnectionPointSet ToConnectionPointSet(
            this ServerSet serverSet,
            IEnumerable<ConnectionPoint> fallbackConnectionPoints,
            string environmentIdOverride = null)
        {
            if (serverSet is null)
                return fallbackConnectionPoints != null && fallbackConnectionPoints.Any()
                    ? new ConnectionPointSet(fallbackConnectionPoints, environmentIdOverride)
                    : null;

            string environmentId = environmentIdOverride ?? (serverSet.Environment is null ? (string)null : serverSet.Environment.Value.Id);
            ConnectionPoint[] points = ConnectionPoint.FromServerStrings(serverSet.MtServerStrings);

            if (points != null && points.Any())
            {
                return new ConnectionPointSet(points, environmentId);
            }

            if (fallbackConnectionPoints != null && fallbackConnectionPoints.Any())
            {
                return new ConnectionPointSet(fallbackConnectionPoints, environmentId);
            }

            return null;
        }

        /// <summary>
        /// Parses a semicolon-separated string of environments and returns
        /// an array of <see cref="ServerEnvironment"/> values.
        /// </summary>
        /// <param name="environments">A semicolon-separated string of environments.</param>
        /// <returns>An array of <see cref="ServerEnvironment"/> values.</returns>
        /// <exception cref="System.ArgumentNullException">environments is null</exception>
        /// <exception cref="ArgumentException">environments contains an invalid value</exception>
        /// <seealso cref="ServerEnvironment.Parse"/>
        public static ServerEnvironment[] ParseServerEnvironments(string environments)
        {
            if (environments is null)
                throw new ArgumentNullException(nameof(environments));

            var envStrings = environments.Split(';');
            var list = new List<ServerEnvironment>();

            foreach (var envString in envStrings)
                list.Add(ServerEnvironment.Parse(envString));

            return list.ToArray();
        }

        public static bool TryParseEnvironments(string environmentsStr, out ServerEnvironment[] environments)
        {
            var result = new List<ServerEnvironment>();
            var strings = environmentsStr?.Split(';') ?? EmptyArray<string>.Instance;

            foreach (var s in strings)
            {
                if (ServerEnvironment.TryParse(s, out ServerEnvironment item))
                {
                    result.Add(item);
                }
                else
                {
                    environments = null;
                    return false;
                }
            }

            environments = result.ToArray();
            return true;
        }

        public static IEnumerable<KeyValuePair<string, string>> GetBootstrapParamsWithSelectedEnvironment(
            IEnumerable<KeyValuePair<string, string>> bootstrapParams,
            ServerEnvironment? environment)
        {
            bool isReplaced = false;

            if (bootstrapParams != null)
            {
                foreach (var param in bootstrapParams)
                {
                    if ("ENV".Equals(param.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        if (environment.HasValue)
                        {
                            isReplaced = true;
                            yield return new KeyValuePair<string, string>("ENV", environment.Value.GetSerialized());
                        }
                    }
                    else
                    {
                        yield return new KeyValuePair<string, string>(param.Key, param.Value);
                    }
                }
            }

            if (environment.HasValue && !isReplaced)
                yield return new KeyValuePair<string, string>("ENV", environment.Value.GetSerialized());
        }

        public static bool? TryParseInvariantBool(string boolStr)
        {
            static bool Matches(string c, string d) =>
                string.Equals(c, d, StringComparison.OrdinalIgnoreCase);

            if (!string.IsNullOrEmpty(boolStr))
            {
                boolStr = boolStr.Trim();

                if (bool.TryParse(boolStr, out bool b))
                    return b;

                if (Matches("y", boolStr) || Matches("yes", boolStr) || Matches("t", boolStr))
                    return true;

                if (Matches("n", boolStr) || Matches("no", boolStr) || Matches("f", boolStr))
                    return false;

                if (int.TryParse(boolStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                    return i != 0;
            }

            return null;
        }

        public static bool ExtractEnvironments(KeyValuePair<string, string>[] bootstrapParams, out ServerEnvironment[] result)
        {
            if (bootstrapParams == null)
            {
                result = null;
                return false;
            }

            for (int i = 0; i < bootstrapParams.Length; ++i)
            {
                var bootstrapParam = bootstrapParams[i];
                if ("ENV".Equals(bootstrapParam.Key, StringComparison.OrdinalIgnoreCase))
                {
                    string environments = bootstrapParam.Value;

                    if (!TryParseEnvironments(environments, out result))
                    {
                        TraceExt.TraceWarning(nameof(ServerSetHelpers), $"Failed to parse environments from 'ENV' attribute with value: {environments ?? "null"}");
                        return false;
                    }

                    if (result.Length == 1)
                    {
                        TraceExt.TraceInfo(nameof(ServerSetHelpers), $"Single bootstrap environment detected ({result[0]}): omitting in favor of default being determined server-side.");
                        return false; // i.e. omit default
                    }

                    return true;
                }
            }

            // not found
            result = null;
            return false;
        }
    }
}
