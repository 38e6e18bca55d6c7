/*
 * Base for slides whose picture comes from a bitmap or a URI and whose load progress can be
 * observed. Given a URI, the constructor marks the slide Synchronizing and queues a thread-pool
 * download. The worker decodes and freezes the bitmap, then posts the outcome back through the
 * captured synchronization context. Set is the one place that updates Image, Status and
 * ErrorMessage together and raises PropertyChanged, so bindings see one consistent change.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Media.Imaging;
using Ellevo.Connectivity;
using Ellevo.Connectivity.AvalancheClient.Structured;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public abstract class ImageSlideBase : Slide, WithSynchronizationStatus, INotifyPropertyChanged
    {
        public ImageSlideBase(BitmapImage image, string headline)
            : base(headline) => Set(image, SynchronizationStatus.UpToDate);

        protected ImageSlideBase(Uri imageUri, string headline)
            : base(headline)
        {
            if (imageUri == null)
                Set(null, SynchronizationStatus.Failed, "Image location not specified.");
            else
            {
                Set(null, SynchronizationStatus.Synchronizing);
                LoadBackground(imageUri);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public BitmapSource Image { get; private set; }

        public SynchronizationStatus Status { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Freezing lets a bitmap built on a worker thread be used from the UI thread. A bitmap
        /// that cannot be frozen in place is replaced by a frozen copy.
        /// </summary>
        private static BitmapImage GetFrozen(BitmapImage background)
        {
            if (background.IsFrozen)
                return background;

            if (background.CanFreeze)
            {
                background.Freeze();
                return background;
            }

            return (BitmapImage)background.GetAsFrozen();
        }

        protected void RaisePropertyChanged(PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, args);

        private void LoadBackground(Uri imageUri)
        {
            // The context is captured on the constructing thread so results return there. Without
            // a current context a default one is used, and its Post runs the callback on the
            // thread pool.
            var syncContext = SynchronizationContext.Current ?? new SynchronizationContext();

            ThreadPool.QueueUserWorkItem(obj => { LoadImageWorker(imageUri, syncContext); });
        }

        private void LoadImageWorker(Uri imageUri, SynchronizationContext syncContext)
        {
            try
            {
                var background = new BitmapImage();

                var httpWebRequest =
                    (HttpWebRequest)WebRequest.Create(imageUri);
                httpWebRequest.UseDefaultCredentials = true;
                httpWebRequest.CookieContainer = new CookieContainer();
                httpWebRequest.Proxy = ProxySettings.GetProxy(
                    imageUri,
                    Ellevo.Connectivity.AvalancheClient.TraceSwitches.AvalancheTraffic.Level);
                httpWebRequest.UserAgent = HttpSettings.GetUserAgent();
                httpWebRequest.ContentType = "image/jpeg";
                using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    var webStream = HttpResponseHelpers.GetResponseStream(response);
                    if (webStream != null)
                    {
                        // Recommended by http://msdn.microsoft.com/en-us/library/ms743695.aspx
                        using (webStream)
                        {
                            background.BeginInit();
                            // OnLoad reads the whole image during EndInit, so the stream can be
                            // disposed right after.
                            background.CacheOption = BitmapCacheOption.OnLoad;
                            background.StreamSource = webStream;
                            background.EndInit();
                        }
                    }
                }

                background = GetFrozen(background);

                syncContext.Post(
                    p => { Set((BitmapImage)p, SynchronizationStatus.UpToDate); },
                    background);
            }
            catch (Exception ex)
            {
                // Any failure, from the request through decoding, leaves Image null and Status
                // Failed with the exception message.
                syncContext.Post(i => { Set(null, SynchronizationStatus.Failed, ex.Message); }, ex);
            }
        }

        /// <summary>
        /// Overwrites all three state properties at once. Omitting the error message clears any
        /// earlier one.
        /// </summary>
        private void Set(BitmapImage image, SynchronizationStatus status, string errorMessage = null)
        {
            Image = image;
            Status = status;
            ErrorMessage = errorMessage;
            PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }
    }
}
