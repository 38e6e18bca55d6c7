using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Collections.ObjectModel;

using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using QuadeRex.Text;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    public abstract class ImageCache
    {
        public Size ImageSize { get; }

        public double ImageWidth => ImageSize.Width;
        public double ImageHeight => ImageSize.Height;

        public ReadOnlyCollection<string> GeometryNames { get; }

        #region Access only under lock

        private readonly Dictionary<string, Geometry> _geometries;

        private readonly Dictionary<ImageKey, WeakRef<BitmapSource>> _imageCache;

        private readonly Dictionary<ImageKey, ICollection<CallbackKey>> _imageToClient;

        private readonly Dictionary<CallbackKey, ImageKey> _clientToImage;
        #endregion

        private readonly object _stateLock = new object();

        protected ImageCache(Uri resourceDictionaryUri, Size imageSize)
        {
            if (resourceDictionaryUri == null) throw new ArgumentNullException(nameof(resourceDictionaryUri));
            if (imageSize.Width <= 0 || imageSize.Height <= 0) throw new ArgumentOutOfRangeException(nameof(imageSize));
            ImageSize = imageSize;

            _geometries = new Dictionary<string, Geometry>(StringComparer.InvariantCultureIgnoreCase);
            _imageCache = new Dictionary<ImageKey, WeakRef<BitmapSource>>();
            _clientToImage = new Dictionary<CallbackKey, ImageKey>();
            _imageToClient = new Dictionary<ImageKey, ICollection<CallbackKey>>();

            var resourceDictionary = new ResourceDictionary { Source = resourceDictionaryUri };
            var enumerator = resourceDictionary.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // explicit GetEnumerator usage to get Key property in enumerator return value (DictionaryEntry)
                var geometry = enumerator.Value as Geometry;
                if (geometry != null)
                    _geometries.Add(((string)enumerator.Key).ToUpperInvariant().InternSafe(), geometry.GetFrozen());
            }

            GeometryNames = new ReadOnlyCollection<string>(_geometries.Keys.ToArray());
        }

        /// <returns>the effective name for imageName (e.g. if decorating, return the original name without decorations)</returns>
        protected virtual string GetEffectiveName(string imageName)
        {
            if (string.IsNullOrEmpty(imageName))
                return null;

            if (_geometries.ContainsKey(imageName))
                return imageName;

            return null;
        }

        private BitmapSource GetCachedImage(ImageKey key)
        {
            if (_imageCache.TryGetValue(key, out WeakRef<BitmapSource> weakBitmap))
            {
                var bitmap = weakBitmap.Target;
                if (bitmap == null)
                    _imageCache.Remove(key);

                return bitmap;
            }

            return null;
        }

        #region Managing requests

        private static void CallbackFunc(object s)
        {
            var (keys, imageColor, bitmap) = (Tuple<IList<CallbackKey>, Color, BitmapSource>)s;
            foreach (var callbackKey in keys)
                callbackKey.Callback.ImageRequestCallback(callbackKey.ImageName, imageColor, bitmap);
        }

        private static void PostBitmaps(ImageKey imageKey, BitmapSource bitmap, SyncContextKey context, IList<CallbackKey> callbackKeys)
        {
            if (context != null)
            {
                if (context is SyncContextKey.DispatcherSyncContextKey dispatcherSyncContext)
                    dispatcherSyncContext.Dispatcher.BeginInvoke(new SendOrPostCallback(CallbackFunc), DispatcherPriority.Loaded, Tuple.Create(callbackKeys, imageKey.Color, bitmap));
                else
                    ((SynchronizationContext)context).Post(CallbackFunc, Tuple.Create(callbackKeys, imageKey.Color, bitmap));
            }
            else
                ThreadPool.QueueUserWorkItem(CallbackFunc, Tuple.Create(callbackKeys, imageKey.Color, bitmap));
        }

        private RenderTargetBitmap GenerateBitmap(Geometry geometry, Color color)
        {
            var size = PixelConverter.ToDeviceSizeRounded(ImageSize);
            var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, PixelConverter.SystemDpiX, PixelConverter.SystemDpiY, PixelFormats.Pbgra32);

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
                dc.DrawGeometry(BrushFactory.Solid(color), null, geometry);

            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        private bool RemoveClientIfLookingForDifferentImage(CallbackKey callbackKey, ImageKey imageKey)
        {
            // if this client is already looking for a different image
            if (_clientToImage.TryGetValue(callbackKey, out ImageKey prevImageKey) && !imageKey.Equals(prevImageKey)
                && _imageToClient.TryGetValue(prevImageKey, out ICollection<CallbackKey> prevClients))
            {
                prevClients.Remove(callbackKey);
                if (prevClients.Count <= 0)
                    _imageToClient.Remove(prevImageKey);

                return true;
            }

            return false;
        }

        /// <returns>Whether should start Worker job</returns>
        private bool StartWaitingForImage(CallbackKey callbackKey, ImageKey imageKey)
        {
            _clientToImage[callbackKey] = imageKey;

            if (_imageToClient.TryGetValue(imageKey, out ICollection<CallbackKey> clients))
            {
                clients.Add(callbackKey);
                return false;
            }

            _imageToClient[imageKey] = new HashSet<CallbackKey> { callbackKey };
            return true;
        }

        /// <summary>
        /// Generates the bitmap(s) cached, and posts into its clients respective views
        /// </summary>
        private void WorkerFunc(ImageKey imageKey)
        {

            lock (_stateLock)
            {
                if (_imageToClient.ContainsKey(imageKey))
                {
                    Geometry geometry = null;

                    if (_geometries.TryGetValue(imageKey.Name, out geometry))
                    {
                        BitmapSource newBitmap = null;

                        // intentionally release the lock while generating the heavy bitmap (potential for dead lock anyway, because of posting to other views
                        Monitor.Exit(_stateLock);
                        try
                        {
                            newBitmap = GenerateBitmap(geometry, imageKey.Color);
                        }
                        catch
                        {
                            // InvalidOperation Exception seen...
                            Monitor.Enter(_stateLock);
                            if (_imageToClient.TryGetValue(imageKey, out ICollection<CallbackKey> failedKeys))
                            {
                                _imageToClient.Remove(imageKey);
                                foreach (var failedKey in failedKeys)
                                    if (_clientToImage.TryGetValue(failedKey, out ImageKey failedImageKey) && imageKey.Equals(failedImageKey))
                                        _clientToImage.Remove(failedKey);
                            }
                            return;
                        }
                        Monitor.Enter(_stateLock);


                        // only a weak reference: after posting to all views, the only clients that keep a reference are those displaying image (which are keept in the views and containers)
                        _imageCache[imageKey] = new WeakRef<BitmapSource>(newBitmap);

                        // post message to each clients views/context's dispatcher (on their thread) to update there images
                        if (_imageToClient.TryGetValue(imageKey, out ICollection<CallbackKey> callbackKeys))
                        {
                            _imageToClient.Remove(imageKey);
                            var contextClients = new Dictionary<SyncContextKey, List<CallbackKey>>();
                            foreach (var callbackKey in callbackKeys)
                            {
                                if (contextClients.TryGetValue(callbackKey.Context, out List<CallbackKey> keys))
                                    keys.Add(callbackKey);
                                else
                                    contextClients[callbackKey.Context] = new List<CallbackKey> { callbackKey };

                                //this case happens if a second ImageRequest was invoked prior to the former image still being in production

                                // if last client to look for this image is this imageKey
                                if (_clientToImage.TryGetValue(callbackKey, out ImageKey lastImageKey) && imageKey.Equals(lastImageKey))
                                    _clientToImage.Remove(callbackKey);
                            }

                            foreach (var cKeys in contextClients)
                                PostBitmaps(imageKey, newBitmap, cKeys.Key, cKeys.Value);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Return an instance of an image that matches the desired params, if it's cached.
        /// If it isn't cached, returns null and asynchronously requests the image. Pass requests into the same pool of worker threads for caching images for System.Windows.Shapes.Path.Data
        /// </summary>
        /// <param name="imageName">Geometry.Name</param>
        /// <param name="color"></param>
        /// <param name="callback">Receiver for the callback method. Called on the requesting context once the geometry has been rendered.</param>
        /// <returns>Rendered image or null if image has not been rendered yet.</returns>
        public BitmapSource TryGetImage(string imageName, Color color, IImageCacheCallback callback)
        {
            lock (_stateLock)
            {
                var effectiveName = GetEffectiveName(imageName);
                if (effectiveName == null)
                    return null;

                var callbackKey = new CallbackKey(SyncContextKey.Current, callback, imageName);
                var imageKey = new ImageKey(effectiveName, color);

                // look for the cached image, return it if found
                if (GetCachedImage(imageKey) is BitmapSource cachedImage)
                {
                    // But also if we were looking for a different image, remove ourselves from pending clients for that imageKey
                    RemoveClientIfLookingForDifferentImage(callbackKey, imageKey);
                    _clientToImage.Remove(callbackKey);
                    return cachedImage;
                }
                else
                {
                    RemoveClientIfLookingForDifferentImage(callbackKey, imageKey);

                    // mark this callbackKey as looking for imageKey, and only generate imageKey once
                    if (StartWaitingForImage(callbackKey, imageKey))
                    {
                        WaitCallback worker = obj => WorkerFunc(imageKey);
                        ThreadPool.QueueUserWorkItem(worker);
                    }

                    return null;
                }
            }
        }

        private struct CallbackKey : IEquatable<CallbackKey>
        {
            public readonly string ImageName;
            private readonly (SyncContextKey, IImageCacheCallback) _key;

            public CallbackKey(SyncContextKey syncContextKey, IImageCacheCallback callback, string imageName)
            {
                _key = (syncContextKey, callback);
                ImageName = imageName;
            }

            public SyncContextKey Context => _key.Item1;
            public IImageCacheCallback Callback => _key.Item2;

            public bool Equals(CallbackKey other)
                => _key.Equals(other._key);

            public override int GetHashCode()
                => _key.GetHashCode();

            public override string ToString()
                => _key + " " + (ImageName ?? "<null>");
        }

        private struct ImageKey : IEquatable<ImageKey>
        {
            public readonly string Name;
            public readonly Color Color;

            public ImageKey(string name, Color color)
            {
                Name = name.ToUpperInvariant().InternSafe();
                Color = color;
            }

            public bool Equals(ImageKey other)
                => StringComparer.OrdinalIgnoreCase.Equals(Name, other.Name)
                   && Color.Equals(Color, other.Color);

            public override bool Equals(object obj)
                => obj is ImageKey && Equals((ImageKey)obj);

            public override int GetHashCode()
                => HashCodeUtils.Combine(Name, Color);
        }
    }
}
