using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.AvalancheClient;
using QuadeRex.Diagnostics;
using Ellevo.Connectivity.IpcClient;
using System.Linq.Expressions;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Query wrappers for Avalanche TorriRix's report bootstrap parameters.
    /// </summary>
    public static class BootstrapQueries
    {
        /// <summary>
        /// Fetches bootstrap environment variable values for the specified report bootstrap type.
        /// </summary>
        /// <param name="connection">A live and open Avalanche connection.</param>
        /// <param name="userAgent">Client's user agent - specifies the type of client application.</param>
        /// <returns>Collection of name - value pairs. Environment variables are stored in the returned
        /// collection in no particular order with respect to their index.</returns>
        public static IAvalancheBlockingResponse<KeyValuePair<string, string>> GetBootstrapParametersBlocking(
            IAvalancheConnection connection,
            string userAgent)
        {
            if (userAgent == null)
                userAgent = string.Empty;

            var query = AvalancheQueries.GetBootstrapParams(connection).Blocking;
            if (!string.IsNullOrEmpty(userAgent))
                query = query.Where(row => row.UserAgent == userAgent);

            return query.Select(row => new KeyValuePair<string, string>(row.Key, row.Value));
        }

        /// <summary>
        /// Fetches bootstrap environment variable values for the specified user agent.
        /// </summary>
        /// <param name="connection">A live and open Avalanche connection.</param>
        /// <param name="userAgent">Client's user agent - specifies the type of client application.</param>
        /// <returns>Collection of name - value pairs. Environment variables are stored in the returned
        /// collection in no particular order with respect to their index.</returns>
        public static IAvalancheBlockingResponse<KeyValuePair<string, string>> GetUserAgentBootstrapParametersBlocking(
            IAvalancheConnection connection,
            string userAgent)
        {
            ExceptionHelpers.ThrowIfNullOrEmpty(userAgent, nameof(userAgent));
            return AvalancheQueries.GetUserAgentBootstrapParams(connection).Blocking.Where(row => row.UserAgent == userAgent).Select(row => new KeyValuePair<string, string>(row.Key.Trim(), row.Value));
        }

        public static IAvalancheBlockingResponse<KeyValuePair<string, string>> GetUserPublicParamsBlocking(
            IAvalancheConnection connection,
            string login)
        {
            ExceptionHelpers.ThrowIfNullOrEmpty(login, nameof(login));
            return AvalancheQueries.GetUserPublicParams(connection).Blocking.Where(row => row.User == login).Select(row => new KeyValuePair<string, string>(row.Key.Trim(), row.Value));
        }

        /// <summary>
        /// Fetches bootstrap environment variable values for the specified user agent.
        /// </summary>
        /// <param name="connection">A live and open Avalanche connection.</param>
        /// <param name="userAgent">Client's user agent - specifies the type of client application.</param>
        /// <returns>Result of a query provider which can be used to subscribe for live updates.
        /// For optimal results that method should be called from the dispatcher thread
        /// of home sync context of the consumer. If called from another thread the subscriber
        /// will receive update notifications in this other thread.</returns>
        public static IAsyncQueryResult<KeyValuePair<string, string>> GetBootstrapParameters(
            IAvalancheConnection connection,
            string userAgent)
        {
            if (userAgent == null)
                userAgent = string.Empty;

            return AvalancheQueries
                .GetBootstrapParams(connection)
                .Where(row => row.UserAgent == userAgent)
                .Select(row => new KeyValuePair<string, string>(row.Key, row.Value));
        }

        /// <summary>
        /// Returns parameters of the specified parameter set.
        /// </summary>
        /// <param name="connection">
        /// A live and open Avalanche connection.
        /// </param>
        /// <param name="parameterSet">
        /// The name of the parameter set. If empty, the "Main" parameter set is selected.
        /// If null, an ArgumentNullException is thrown.
        /// </param>
        /// <returns>
        /// Result of a query provider which can be used to subscribe for live updates.
        /// For optimal results that method should be called from the dispatcher thread
        /// of home sync context of the consumer. If called from another thread the subscriber
        /// will receive update notifications in this other thread.
        /// </returns>
        public static IAsyncQueryResult<KeyValuePair<string, string>> GetParameters(
            IAvalancheConnection connection,
            string parameterSet)
        {
            ExceptionHelpers.ThrowIfNull(parameterSet, nameof(parameterSet));

            return AvalancheQueries
                .GetParameters(connection)
                .Where(row => row.ParameterSet == parameterSet)
                .Select(row => new KeyValuePair<string, string>(row.Key, row.Value));
        }

        /// <summary>
        /// Adds a new parameter to the specified parameter set. 
        /// </summary>
        /// <param name="connection">
        /// A live and open Avalanche connection.
        /// </param>
        /// <param name="parameterSet">
        /// The name of the parameter set. If empty, the "Main" parameter set is selected.
        /// If null, an ArgumentNullException is thrown.
        /// </param>
        /// <param name="key">
        /// The name of the parameter. If null, an ArgumentNullException is thrown.
        /// </param>
        /// <param name="value">
        /// The value of the parameter. If null, an ArgumentNullException is thrown.
        /// </param>
        /// <returns>
        /// Returns true on success, false otherwise.
        /// </returns>
        public static IAsyncQueryResult<bool> CreateParameter(
            IAvalancheConnection connection,
            string parameterSet,
            string key,
            string value)
        {
            ExceptionHelpers.ThrowIfNull(parameterSet, nameof(parameterSet));
            ExceptionHelpers.ThrowIfNull(key, nameof(key));
            ExceptionHelpers.ThrowIfNull(value, nameof(value));

            return AvalancheQueries
                .CreateParameter(connection)
                .Where(row => row.ParameterSet == parameterSet && row.Key == key && row.Value == value)
                .Select(row => true);
        }

        /// <summary>
        /// Deletes a parameter from the specified parameter set.
        /// </summary>
        /// <param name="connection">
        /// A live and open Avalanche connection.
        /// </param>
        /// <param name="parameterSet">
        /// The name of the parameter set. If empty, the "Main" parameter set is selected.
        /// If null, an ArgumentNullException is thrown.
        /// </param>
        /// <param name="key">
        /// The name of the parameter. If null, an ArgumentNullException is thrown.
        /// </param>
        /// <returns>
        /// Returns true on success, false otherwise.
        /// </returns>
        public static IAsyncQueryResult<bool> DeleteParameter(
            IAvalancheConnection connection,
            string parameterSet,
            string key)
        {
            ExceptionHelpers.ThrowIfNull(parameterSet, nameof(parameterSet));
            ExceptionHelpers.ThrowIfNull(key, nameof(key));

            return AvalancheQueries
                .DeleteParameter(connection)
                .Where(row => row.ParameterSet == parameterSet && row.Key == key)
                .Select(row => true);
        }

        /// <summary>
        /// Deletes a parameter set.
        /// </summary>
        /// <param name="connection">
        /// A live and open Avalanche connection.
        /// </param>
        /// <param name="parameterSet">
        /// The name of the parameter set. If empty, the "Main" parameter set is selected.
        /// If null, an ArgumentNullException is thrown.
        /// </param>
        /// <returns>
        /// Returns true on success, false otherwise.
        /// </returns>
        public static IAsyncQueryResult<bool> DeleteParameterSet(
            IAvalancheConnection connection,
            string parameterSet)
        {
            ExceptionHelpers.ThrowIfNull(parameterSet, nameof(parameterSet));

            return AvalancheQueries
                .DeleteParameterSet(connection)
                .Where(row => row.ParameterSet == parameterSet)
                .Select(row => true);
        }

        /// <summary>
        /// Asssign a parameter set to a user.
        /// </summary>
        /// <param name="connection">
        /// A live and open Avalanche connection.
        /// </param>
        /// <param name="user">
        /// The login id of the user. Not null.
        /// </param>
        /// <param name="parameterSet">
        /// The name of the parameter set. Not null.
        /// </param>
        /// <param name="userAgent">
        /// User Agent client type. Eg,. "TorriRix". If empty, then the parameter set applies to
        /// larger audience (depends on the configuration of the server).
        /// If null, an ArgumentNullException is thrown.
        /// </param>
        /// <returns>
        /// Returns true on success, false otherwise.
        /// </returns>
        public static IAsyncQueryResult<bool> AssignBootstrapParamsToUser(
            IAvalancheConnection connection,
            string user,
            string parameterSet,
            string userAgent)
        {
            ExceptionHelpers.ThrowIfNull(user, nameof(user));
            ExceptionHelpers.ThrowIfNull(parameterSet, nameof(parameterSet));

            if (userAgent == null)
                userAgent = string.Empty;

            return AvalancheQueries
                .AssignBootstrapParamsToUser(connection)
                .Where(row => row.User == user && row.ParameterSet == parameterSet && row.UserAgent == userAgent)
                .Select(row => true);
        }

        public static IAsyncQueryResult<bool> RemoveBootstrapParamsForUser(
            IAvalancheConnection connection,
            string user,
            string parameterSet,
            string userAgent)
        {
            ExceptionHelpers.ThrowIfNull(user, nameof(user));
            ExceptionHelpers.ThrowIfNull(parameterSet, nameof(parameterSet));

            if (userAgent == null)
                userAgent = string.Empty;

            return AvalancheQueries
                .RemoveBootstrapParamsForUser(connection)
                .Where(row => row.User == user && row.ParameterSet == parameterSet && row.UserAgent == userAgent)
                .Select(row => true);
        }
    }
}
