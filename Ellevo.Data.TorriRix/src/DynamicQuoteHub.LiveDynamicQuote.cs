/*
 * The object produced by the hub's quote subscription. It lives on its captured context and holds
 * the package and resolution strings fixed at subscription time. It turns each download-status
 * change or field update into an UpdateRecord, which the owning hub passes to its per-context
 * quotes. PushUpdate sends a full snapshot of every field instead of only the changes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    internal sealed partial class DynamicQuoteHub
    {
        private sealed class LiveDynamicQuote : LiveDynamicObjectBase, WithSynchronizationStatus
                                                                      , INotifyPropertyChanged
        {
            /// <summary>
            /// Set in OnInitialized from the base's captured context; the hub compares it with its
            /// own captured context after subscribing and throws if they differ.
            /// </summary>
            public  SyncContextKey CapturedContext { get; private set; }

            private readonly DynamicQuoteHub              Owner;
            private readonly FieldsPackage      FieldsPackage;
            private readonly String                         Description;
            private readonly String                         SecurityType;
            private readonly TimeZoneInfo PublisherTimeZone;


            /// <summary>
            /// Every argument is required. The description, security type and time zone are the
            /// hub's values at subscription time, and this instance never changes them.
            /// </summary>
            public LiveDynamicQuote( DynamicQuoteHub  owner,
                                     FieldsPackage     fieldsPackage,
                                     String            description,
                                     String            securityType,
                                     TimeZoneInfo      publisherTimeZone )
            {
                this.Owner        = owner ?? throw new ArgumentNullException( nameof(owner) );
                this.FieldsPackage = fieldsPackage ?? throw new ArgumentNullException( nameof(fieldsPackage) );
                this.Description         = description ?? throw new ArgumentNullException( nameof(description) );
                this.SecurityType        = securityType ?? throw new ArgumentNullException( nameof(securityType) );
                this.PublisherTimeZone   = publisherTimeZone ?? throw new ArgumentNullException( nameof(publisherTimeZone) );
            }

            protected override void OnInitialized()
            {
                this.CapturedContext = SyncContextKey.Make( base.CapturedContext );
            }

            /// <summary>
            /// A status change carries no field batch, so per-context quotes update only their
            /// status, error and strings.
            /// </summary>
            protected override void OnDownloadStatusChanged( DownloadStatus oldValue,
                                                             DownloadStatus newValue )
            {
                var updateRecord = new UpdateRecord( this.Owner.Entity,
                                                     this.Description,
                                                     this.SecurityType,
                                                     this.PublisherTimeZone,
                                                     this.FieldsPackage,
                                                     newValue.ToSynchronizationStatus(),
                                                     this.ErrorDescription?.ToString() );
                this.Owner.UpdatePerContextInstances( updateRecord );
            }

            /// <summary>
            /// Only the changed fields are passed on; each per-context quote compares every value
            /// with its slot before raising events.
            /// </summary>
            protected override void OnFieldsUpdated( LiveDynamicQueryUpdate updatedFields )
            {
                var updateRecord = this.MakeUpdateRecord( updatedFields );
                this.Owner.UpdatePerContextInstances( updateRecord );
            }


            /// <summary>
            /// Runs on the captured context, directly or posted, and sends every field's current
            /// value. If an instance is given, only that quote is updated; otherwise all of them
            /// are.
            /// </summary>
            public void PushUpdate( PerContextQuote singlePerContextInstance = null )
            {
                this.CapturedContext.InvokeOrPost( () => {
                    UpdateRecord updateRecord = this.MakeUpdateRecord( this.GetFullUpdate() );
                    this.Owner.UpdatePerContextInstances( updateRecord, singlePerContextInstance );
                } );
            }

            private UpdateRecord MakeUpdateRecord( LiveDynamicQueryUpdate update = null )
            {
                return new UpdateRecord( this.Owner.Entity,
                                         this.Description,
                                         this.SecurityType,
                                         this.PublisherTimeZone,
                                         this.FieldsPackage,
                                         this.DownloadStatus.ToSynchronizationStatus(),
                                         this.ErrorDescription?.ToString(),
                                         update );
            }


            /// <summary>
            /// Mirrors the download status, converted to a SynchronizationStatus.
            /// </summary>
            SynchronizationStatus WithSynchronizationStatus.Status {
                get {
                    return this.DownloadStatus.ToSynchronizationStatus();
                }
            }

            String WithSynchronizationStatus.ErrorMessage {
                get {
                    return this.ErrorDescription?.ToString();
                }
            }

            [ Conditional( "DEBUG" ) ]
            private void AssertCurrentContext()
            {
            }
        }

    }
}
