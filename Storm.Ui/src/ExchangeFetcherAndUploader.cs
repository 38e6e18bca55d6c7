using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.AvalancheClient.Dto;
using Ellevo.Data;
using Storm.DataSource;

namespace Storm.Ui
{
    /// <summary>
    /// Uploads prices through the server's price upload; complete once every price is in, failed at the first that fails.
    /// </summary>
    internal class ExchangeFetcherAndUploader : GenericBarrier<SymbolPrice, SymbolPrice>
    {
        private readonly ConnectionSet _connections;
        private readonly List<UploadPriceResult> _uploads = new List<UploadPriceResult>();

        public ExchangeFetcherAndUploader(ConnectionSet connections, IEnumerable<SymbolPrice> prices) : base(prices)
        {
            _connections = connections;
        }

        public override void Start()
        {
            var facet = _connections.AsFacet<UploadPriceFacet>();
            if (facet == null || !facet.UploadPriceSupported)
            {
                Finish(SynchronizationStatus.Failed, "Uploading prices is not supported.");
                return;
            }
            foreach (var price in _sourceList)
            {
                var upload = facet.UploadPrice(price.Symbol, price.Date, price.Price);
                upload.PropertyChanged += OnUploadPropertyChanged;
                _uploads.Add(upload);
            }
            OnUploadPropertyChanged(null, null);
        }

        private void OnUploadPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_status != SynchronizationStatus.Synchronizing)
                return;
            var failed = _uploads.FirstOrDefault(upload => upload.Status == SynchronizationStatus.Failed);
            if (failed != null)
                Finish(SynchronizationStatus.Failed, failed.ErrorMessage);
            else if (_uploads.All(upload => upload.Status == SynchronizationStatus.Stable))
            {
                Results = _sourceList;
                Finish(SynchronizationStatus.Complete, null);
            }
        }

        private void Finish(SynchronizationStatus status, string errorMessage)
        {
            _errorMessage = errorMessage;
            _status = status;
            FireErrorMessagePropertyChange();
            FireStatusPropertyChange();
        }

        public override void Dispose()
        {
            foreach (var upload in _uploads)
            {
                upload.PropertyChanged -= OnUploadPropertyChanged;
                upload.Dispose();
            }
            base.Dispose();
        }
    }
}
