/*
 * Builds a hub for one named FID group. The id's group name filters the server's field information
 * query, each row is mapped to a FieldSpec by the shared selector, and FieldSetHubBase drives
 * loading. SetId is the key for such a set, and two ids are equal when their group names match
 * under ordinal string comparison.
 */
using System;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Text;
using static Ellevo.Connectivity.IpcClient.QueryGenerators;

namespace Ellevo.Data.TorriRix
{
    class FidGroupFieldSetHub : FieldSetHubBase
    {
        /// <summary>
        /// id is null-checked inline because its FidGroup is read while the base-constructor
        /// arguments are built.
        /// </summary>
        public FidGroupFieldSetHub(AsyncServerConnection connection, SetId id, SyncContextKey syncContext, 
            OnFieldSetLoadedCallback fieldSetMaker, OnFieldSetHubReleaseCallback onReleaseCallback
            ) : base(id, syncContext, CreateQuery(connection, (id ?? throw new ArgumentNullException(nameof(id))).FidGroup),
            fieldSetMaker, onReleaseCallback)
        {

        }

        private static AsyncQueryResult<FieldSpec> CreateQuery(AsyncServerConnection connection, string fidGroup)
            => QueryGenerators.GetFieldInformationAsync(connection ?? throw new ArgumentNullException(nameof(connection)))
            .Where(row => row.FieldGroup == fidGroup)
            .Select(DefaultSelectorExpression)
            ;

        public class SetId : FieldSetId
        {
            public string FidGroup { get; }

            public SetId(string fidGroup)
            {
                FidGroup = fidGroup ?? throw new ArgumentNullException(nameof(fidGroup));
            }

            protected override FieldSetKey ToFieldSetKey() => FidGroupFieldSetKey.From(FidGroup);

            public override bool Equals(FieldSetId other)
                => other is SetId that && (ReferenceEquals(this, other) || string.Equals(this.FidGroup, that.FidGroup));

            public override bool Equals(object obj)
                => (obj is SetId that && (this == that || string.Equals(this.FidGroup, that.FidGroup)));

            /// <summary>
            /// Hashes only FidGroup, which agrees with both Equals overloads, so ids for the same
            /// group land on the same key.
            /// </summary>
            public override int GetHashCode() => FidGroup.GetHashCode();

            public override string ToString() => FidGroup;
        }
    }
}
