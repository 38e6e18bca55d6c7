/*
 * Creates the hub for the default field set. It passes the fixed default id and a server query for
 * rows in field group "default" to FieldSetHubBase, which does all the loading and refreshing.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    class DefaultFieldSetHub : FieldSetHubBase
    {
        public DefaultFieldSetHub(AsyncServerConnection connection, SyncContextKey syncContext,
            OnFieldSetLoadedCallback onLoadedAction, OnFieldSetHubReleaseCallback onReleaseCallback
            ) : base(DefaultFieldSetId.Instance, syncContext,
            CreateQuery(connection),
            onLoadedAction, onReleaseCallback)
        {

        }

        /// <summary>
        /// A null connection throws here, while the base-constructor arguments are being built.
        /// </summary>
        private static AsyncQueryResult<FieldSpec> CreateQuery(AsyncServerConnection connection)
            => QueryGenerators.GetFieldInformationAsync(connection ?? throw new ArgumentNullException(nameof(connection)))
            .Where(row => row.FieldGroup == "default")
            .Select(DefaultSelectorExpression)
        ;

    }
}
