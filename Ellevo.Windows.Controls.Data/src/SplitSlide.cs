/*
 * A slide with a background image, header texts, mixed content elements and a register-interest
 * button whose state follows broadcasts for one release id. FromXml splits a split element's
 * children into bullets, header texts and raw XAML objects, and stores the given release id as Id.
 * SetInterest is the only way SplitStatus and IsUserInterested change. It ignores calls for other
 * ids and derives interest from the reported status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
    public class SplitSlide : ImageSlideBase
    {
        public const string SplitSlideTag = "split";

        public const string BackgroundUri = "background";
        public const string HeaderTag = "header";
        public const string SubHeaderTag = "subheader";
        public const string ShowInterestButtonTag = "showRegisterInterestButton";
        public const string ButtonContentTag = "buttonContent";
        public const string DefaultHeadline = "Product Updates";

        private bool _isUserInterested;
        private SynchronizationStatus _status;
        /// <summary>
        /// Nesting counter for SetInterest. The try/finally keeps it balanced even if a handler
        /// throws.
        /// </summary>
        private int _isReactingToBroadcast;

        public SplitSlide(
            Uri imageUri,
            string headline,
            IEnumerable<object> elements,
            string header,
            string subHeader,
            string buttonContent,
            string id,
            bool showInterestButton = false)
            : base(imageUri, headline)
        {
            ExceptionHelpers.ThrowIfNull(id, nameof(id));
            Id = id;
            Header = header;
            // The content is copied into an array, and null gives an empty array.
            ContentElements = (elements != null ? elements.ToArray() : null) ?? EmptyArray<object>.Instance;
            ButtonContent = buttonContent;
            SubHeader = subHeader;
            ShowInterestButton = showInterestButton;
        }

        public string Id { get; }

        public string Header { get; }

        public IEnumerable ContentElements { get; }

        public string ButtonContent { get; }

        public string SubHeader { get; }

        public bool ShowInterestButton { get; }

        /// <summary>
        /// Kept separate from the base Status, which tracks only the background image. Change
        /// notification is raised only when the value actually changes.
        /// </summary>
        public SynchronizationStatus SplitStatus
        {
            get => _status;
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    RaisePropertyChanged(new PropertyChangedEventArgs(nameof(SplitStatus)));
                }
            }
        }

        public bool IsUserInterested
        {
            get => _isUserInterested;
            private set
            {
                if (_isUserInterested != value)
                {
                    _isUserInterested = value;

                    // The private setter is called only from SetInterest, where the counter is
                    // positive, so in practice every change is announced.
                    if (_isReactingToBroadcast > 0)
                        RaisePropertyChanged(new PropertyChangedEventArgs(nameof(IsUserInterested)));
                }
            }
        }

        public static SplitSlide FromXml(XElement element, string dataReleaseId)
        {
            ExceptionHelpers.ThrowIfNull(element, nameof(element));
            if (NameEquals(element, SplitSlideTag))
            {
                var background = QuadeRex.XmlHelper.GetAttributeAsString(
                    element, BackgroundUri);

                var showInterestButton = QuadeRex.XmlHelper.GetAttributeAsBool(
                    element, ShowInterestButtonTag);

                var buttonContent = QuadeRex.XmlHelper.GetAttributeAsString(
                    element, ButtonContentTag);

                var headline = TryGetChildValue(element, HeadlineElementTag);

                var header = TryGetChildValue(element, HeaderTag);

                var subHeader = TryGetChildValue(element, SubHeaderTag);

                var elements = new List<object>();

                foreach (var childElement in element.Elements())
                {
                    // These local-name comparisons are exact and case-sensitive, unlike
                    // NameEquals, so a child named Bullet or Header is loaded as raw XAML.
                    if (childElement.Name.LocalName == "bullet")
                    {
                        var xml = BulletFactory.CreateBulletFromXml(childElement);
                        elements.Add(xml);
                    }
                    else if (!(childElement.Name.LocalName == HeaderTag
                               || childElement.Name.LocalName == SubHeaderTag
                               || childElement.Name.LocalName == HeadlineElementTag))
                    {
                        // Any other child is loaded as a XAML object graph and wrapped in RawXaml.
                        // A load exception is not caught here and propagates out of FromXml.
                        var xaml = childElement.ToString(SaveOptions.DisableFormatting);
                        var uiElement = XamlHelper.LoadObjectGraph(xaml);
                        var wrapper = new RawXaml(uiElement);
                        elements.Add(wrapper);
                    }
                }

                return new SplitSlide(
                    background != null ? new Uri(background) : null,
                    headline,
                    elements,
                    header,
                    subHeader,
                    buttonContent ?? "I'm interested",
                    dataReleaseId ?? string.Empty,
                    showInterestButton);
            }

            return null;
        }

        /// <summary>
        /// Example: for a matching id, UpToDate or Synchronizing sets IsUserInterested true, and
        /// any other status, such as Failed, sets it false. SplitStatus takes the status as given.
        /// </summary>
        public override void SetInterest(string id, SynchronizationStatus status)
        {
            if (Id != id)
                return;

            try
            {
                _isReactingToBroadcast++;
                SplitStatus = status;
                IsUserInterested = status == SynchronizationStatus.UpToDate
                                   || status == SynchronizationStatus.Synchronizing;
            }
            finally
            {
                _isReactingToBroadcast--;
            }
        }
    }
}
