/*
 * Finds the Sphere base URL for an environment in the SphereUrl parameter, a ';'-separated list of
 * id=url entries.
 */
using System;

namespace Ellevo.Connectivity.IpcClient
{
    public static class ParameterSetUtils
    {
        public static string GetSphereBaseUrl(this ServerParameterSet parameterSet, string environmentId)
        {
            string sphereUrlsList;
            if (parameterSet.TryGetRaw(ServerParameterSet.KnownKeys.SphereBaseUrl, out sphereUrlsList))
            {
                // Example: with "dev=u1;prod=u2", id "PROD" gives "u2" because the match ignores
                // case, and a null id gives "u1". Entries without exactly one '=' are skipped, and
                // a missing key or no match returns null.
                string[] sphereUrlsSplitted = sphereUrlsList.Split(';');
                foreach (string urlInfo in sphereUrlsSplitted)
                {
                    string[] pair = urlInfo.Split('=');
                    if (pair.Length == 2)
                    {
                        if (environmentId == null) // No Environment, returns first element in list
                        {
                            return pair[1];
                        }
                        else if (string.Compare(pair[0], environmentId, ignoreCase: true) == 0)
                        {
                            return pair[1];
                        }
                    }
                }
            }
            return null;
        }
    }
}
