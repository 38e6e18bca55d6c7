/*
 * Immutable snapshot passed from the hub or the live quote to every per-context quote: the entity,
 * resolution strings, package, status, error and, if there is one, the batch of field changes. The
 * first constructor builds a record from a Stage before a subscription exists, so it has no
 * package and no batch, and a null stage gives the enum's zero value as its status.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    internal sealed partial class DynamicQuoteHub
    {
        /// <summary>
        /// A structure defining a snapshot of all states required to update a context-specific Quote instance.
        /// WARNING: DO NOT MUTATE THIS CLASS!
        /// </summary>
        private sealed class UpdateRecord :
                IEquatable< UpdateRecord >
        {
            public readonly SymbolEntity               Entity;
            public readonly String                  Description;
            public readonly String                  SecurityType;
            public readonly TimeZoneInfo PublisherTimeZone;
            public readonly FieldsPackage    FieldsPackage;
            public readonly SynchronizationStatus Status;
            public readonly String                  ErrorMessage;
            public readonly LiveDynamicQueryUpdate         Update;

            public UpdateRecord(
                    SymbolEntity              entity,
                    String                 description,
                    String                 securityType,
                    TimeZoneInfo publisherTimeZone,
                    Stage?                   stage )
                    : this(
                            entity,
                            description,
                            securityType,
                            publisherTimeZone,
                            null,
                            stage?.Status ?? 0,
                            stage?.ErrorMessage,
                            null )
            {
            }

            public UpdateRecord(
                    SymbolEntity              entity,
                    String                  description,
                    String                  securityType,
                    TimeZoneInfo                 publisherTimeZone,
                    FieldsPackage  fieldDefinitions,
                    SynchronizationStatus status,
                    String                  errorMessage,
                    LiveDynamicQueryUpdate update = null )
            {
                this.Entity = entity;
                this.Description = description;
                this.SecurityType = securityType;
                this.PublisherTimeZone = publisherTimeZone;
                this.FieldsPackage = fieldDefinitions;
                this.Status        = status;
                this.ErrorMessage  = errorMessage;
                this.Update        = update;
            }

            public override bool Equals( object obj ) => obj is UpdateRecord other && this.Equals( other );

            /// <summary>
            /// Batches compare by reference, so two records are equal only when they share the same
            /// batch object or both have none.
            /// </summary>
            public bool Equals( UpdateRecord other )
            {
                return SymbolEntity.Equals( this.Entity, other.Entity )
                       && String.Equals( this.Description, other.Description )
                       && String.Equals( this.SecurityType, other.SecurityType )
                       && Equals( this.PublisherTimeZone, other.PublisherTimeZone )
                       && Equals( this.FieldsPackage, other.FieldsPackage )
                       && this.Status == other.Status
                       && String.Equals( this.ErrorMessage, other.ErrorMessage )
                       && ReferenceEquals( this.Update, other.Update );
            }

            /// <summary>
            /// The hash uses a subset of the fields compared in Equals, which keeps the two
            /// consistent.
            /// </summary>
            public override Int32 GetHashCode()
                => HashCodeUtils.Combine( this.Entity, this.FieldsPackage, this.Status, this.ErrorMessage, this.Update );
        }
    }
}
