/*
 * Lays out one row with up to three title-bearing containers (types, exchanges, data providers) on
 * the left, separators between them, and either an expired/permissioned group or a single
 * replacement icon on the right. Five boolean dependency properties choose which parts take part.
 * MeasureOverride turns those flags into Visibility values and desired sizes, and ArrangeOverride
 * places each element from those same Visibility values and sizes, so arrange depends on the
 * preceding measure. When space runs short, measure shrinks in three steps: natural widths, then
 * titles emptied, then proportional squeezing with shader overlays on each container's right end.
 * Title runs remember their original text so the next measure can restore it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Ellevo.Presentation;
using Math = System.Math;

namespace Ellevo.Windows.Controls.Data
{
	public class SymbolSearchInfoLayoutPanel : Panel
	{
        /// <summary>
        /// Upper bound on a shader's width in ArrangeOverride; a container narrower than this gets
        /// a shader as wide as itself.
        /// </summary>
        private static double ShaderBorderWidth = 25;

        /// <summary>
        /// These flags decide which parts MeasureOverride shows; each is registered in the static
        /// constructor with a false default.
        /// </summary>
        public static readonly DependencyProperty ShowExchangesProperty;
        public static readonly DependencyProperty ShowTypesProperty;
        public static readonly DependencyProperty ShowDataProvidersProperty;
        public static readonly DependencyProperty ShowExpiredProperty;
        public static readonly DependencyProperty ShowPermissionedProperty;

        #region Titles and its templates

        private Run _typesTitle;
        /// <summary>
        /// Assigning a run also caches its current text as the default, so MeasureOverride can put
        /// the title back after step two has emptied it; assigning null keeps the previously cached
        /// text.
        /// </summary>
        internal Run TypesTitle
        {
            get { return _typesTitle; }
            set
            {
                _typesTitle = value;
                if (_typesTitle != null)
                {
                    _defaultTypesTitleText = _typesTitle.Text;
                }
            }
        }

        private string _defaultTypesTitleText;

        private Run _exchangesTitle;
        internal Run ExchangesTitle
        {
            get { return _exchangesTitle; }
            set
            {
                _exchangesTitle = value;
                if (_exchangesTitle != null)
                {
                    _defaultExchangesTitleText = _exchangesTitle.Text;
                }
            }
        }

        private string _defaultExchangesTitleText;

        private Run _dataProvidersTitle;
        internal Run DataProvidersTitle
        {
            get { return _dataProvidersTitle; }
            set
            {
                _dataProvidersTitle = value;
                if (_dataProvidersTitle != null)
                {
                    _defaultDataProvidersTitleText = _dataProvidersTitle.Text;
                }
            }
        }

        private string _defaultDataProvidersTitleText;

        #endregion // Titles and its templates

        #region Names

        /// <summary>
        /// Optional wrappers; when one is null, MeasureOverride and ArrangeOverride fall back to
        /// the matching block below. This class reads these fields but never assigns them.
        /// </summary>
        internal FrameworkElement TypesContainer;
        internal FrameworkElement ExchangesContainer;
        internal FrameworkElement DataProvidersContainer;

        /// <summary>
        /// The three blocks sit left to right with LeftSeparator and MiddleSeparator between them;
        /// ExpiredBlock, RightSeparator and PermissionedBlock sit at the right edge unless
        /// RightIcon replaces them; each shader overlays the right end of its block when space runs
        /// out.
        /// </summary>
        internal FrameworkElement TypesBlock;
        internal FrameworkElement ExchangesBlock;
        internal FrameworkElement DataProvidersBlock;
        internal FrameworkElement LeftSeparator;
        internal FrameworkElement MiddleSeparator;
        internal FrameworkElement ExpiredBlock;
        internal FrameworkElement PermissionedBlock;
        internal FrameworkElement RightSeparator;
        internal FrameworkElement RightIcon;
        internal FrameworkElement TypesShader;
        internal FrameworkElement ExchangesShader;
        internal FrameworkElement DataProvidersShader;

        #endregion // Names

        #region Dependency properties

		static SymbolSearchInfoLayoutPanel()
		{
            // Each Register call passes the flag name, a false default and AffectsMeasure, and its
            // result is chained into the next call; the last result is discarded.
            PropertyHelper<SymbolSearchInfoLayoutPanel> containerPropHelper = default(PropertyHelper<SymbolSearchInfoLayoutPanel>);
            containerPropHelper = containerPropHelper.Register(ref ShowExchangesProperty, "ShowExchanges", false, FrameworkPropertyMetadataOptions.AffectsMeasure);
            containerPropHelper = containerPropHelper.Register(ref ShowTypesProperty, "ShowTypes", false, FrameworkPropertyMetadataOptions.AffectsMeasure);
            containerPropHelper = containerPropHelper.Register(ref ShowDataProvidersProperty, "ShowDataProviders", false, FrameworkPropertyMetadataOptions.AffectsMeasure);
            containerPropHelper = containerPropHelper.Register(ref ShowExpiredProperty, "ShowExpired", false, FrameworkPropertyMetadataOptions.AffectsMeasure);
            containerPropHelper.Register(ref ShowPermissionedProperty, "ShowPermissioned", false, FrameworkPropertyMetadataOptions.AffectsMeasure);
		}

        internal bool ShowExchanges
        {
            get { return (bool)GetValue(ShowExchangesProperty); }
            set { SetValue(ShowExchangesProperty, value); }
        }
        internal bool ShowTypes
        {
            get { return (bool)GetValue(ShowTypesProperty); }
            set { SetValue(ShowTypesProperty, value); }
        }
        internal bool ShowDataProviders
        {
            get { return (bool)GetValue(ShowDataProvidersProperty); }
            set { SetValue(ShowDataProvidersProperty, value); }
        }
        internal bool ShowExpired
        {
            get { return (bool)GetValue(ShowExpiredProperty); }
            set { SetValue(ShowExpiredProperty, value); }
        }
        internal bool ShowPermissioned
        {
            get { return (bool)GetValue(ShowPermissionedProperty); }
            set { SetValue(ShowPermissionedProperty, value); }
        }

        #endregion // Dependency properties

        #region MeasureOverride

        /// <summary>
        /// When finite, the available width is returned, and the height is the tallest measured
        /// part. Step one measures every enabled part unconstrained; if that overflows, the
        /// expired/permissioned group is swapped for RightIcon, then titles are emptied and
        /// containers re-measured, and only if still too wide are containers squeezed by a shared
        /// coefficient.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // first measure calculates exact space for all enabled components
            // if width remains we have nothing to do here
            // otherwise we need to make more measures of components to fit the width
            // currently only large components supported (titles and titles area)

            var container = TypesContainer ?? TypesBlock;
            var container2 = ExchangesContainer ?? ExchangesBlock;
            var container3 = DataProvidersContainer ?? DataProvidersBlock;

            var calculatedWidth = 0.0;
            var calculatedHeight = 0.0;

            // Runs before any measuring, so titles emptied by an earlier overflowing pass come
            // back; only an enabled part with an empty title gets its cached default.
            void restoreRunDefaultText(bool enabled, Run run, string defaultText)
            {
                if (!enabled || !string.IsNullOrEmpty(run.Text)) { return; }
                run.Text = defaultText;
            }

            restoreRunDefaultText(ShowTypes, TypesTitle, _defaultTypesTitleText);
            restoreRunDefaultText(ShowExchanges, ExchangesTitle, _defaultExchangesTitleText);
            restoreRunDefaultText(ShowDataProviders, DataProvidersTitle, _defaultDataProvidersTitleText);

            // Used only in step two; empties an enabled part's title so its container measures
            // without it.
            void clearRunText(bool enabled, Run run)
            {
                if (!enabled || string.IsNullOrEmpty(run.Text)) { return; }
                run.Text = "";
            }

            // first step

            var infinitySize = new Size(double.PositiveInfinity, availableSize.Height);

            // Shows or collapses elem and, when shown, measures it against size; unless ignore is
            // set, its width adds to calculatedWidth and its height can raise calculatedHeight. A
            // null element is skipped.
            void sizeUp(FrameworkElement elem, bool visible, Size size, bool ignore = false)
            {
                if (elem == null) { return; }

                if (!visible)
                {
                    SetVisibility(elem, false);
                    return;
                }

                SetVisibility(elem, true);
                // measure
                elem.Measure(size);

                if (ignore) { return; }

                // update size
                var elemSize = elem.DesiredSize;
                calculatedWidth += elemSize.Width;
                calculatedHeight = Math.Max(calculatedHeight, elemSize.Height);
            }

            // LeftSeparator needs types and exchanges, MiddleSeparator needs data providers plus
            // either of the first two; infinite width yields each part's natural width.
            sizeUp(container, ShowTypes, infinitySize);
            sizeUp(LeftSeparator, ShowTypes && ShowExchanges, infinitySize);
            sizeUp(MiddleSeparator, (ShowTypes || ShowExchanges) && ShowDataProviders, infinitySize);

            sizeUp(container2, ShowExchanges, infinitySize);
            sizeUp(container3, ShowDataProviders, infinitySize);

            sizeUp(ExpiredBlock, ShowExpired, infinitySize);
            sizeUp(RightSeparator, ShowExpired && ShowPermissioned, infinitySize);
            sizeUp(PermissionedBlock, ShowPermissioned, infinitySize);

            // Everything fits, or there is no finite width to fit: overflow helpers are hidden and
            // the expired/permissioned group stays. For example, available 400 with calculated 320
            // returns width 400.
            if (double.IsNaN(availableSize.Width) || double.IsInfinity(availableSize.Width) || calculatedWidth < availableSize.Width)
            {
                SetVisibility(RightIcon, false);
                SetVisibility(ExchangesShader, false);
                SetVisibility(TypesShader, false);
                SetVisibility(DataProvidersShader, false);

                var resultWidth = double.IsInfinity(availableSize.Width) ? calculatedWidth : availableSize.Width;
                resultWidth = Math.Max(resultWidth, calculatedWidth); // in case of NaN we need exact width to prevent '...' 
                return new Size(resultWidth, calculatedHeight);
            }

            // From here the row overflows, so the expired/permissioned group is collapsed and, if
            // either flag is on, RightIcon stands in for it.
            SetVisibility(ExpiredBlock, false);
            SetVisibility(RightSeparator, false);
            SetVisibility(PermissionedBlock, false);

            var iconWidth = 0.0;
            if (ShowExpired || ShowPermissioned)
            {
                // Its width is kept in iconWidth for the sums below, and its height can raise the
                // row height.
                sizeUp(RightIcon, true, availableSize);
                calculatedHeight = Math.Max(calculatedHeight, RightIcon.DesiredSize.Height);
                iconWidth = RightIcon.DesiredSize.Width;
            }
            else
            {
                SetVisibility(RightIcon, false);
            }

            double desiredLeftSeparatorWidth, desiredMiddleSeparatorWidth;
            double desiredTypesWidth, desiredExchangesWidth, desiredDataProvidersWidth;
            double leftWidth, sumWidth;

            // Recomputes widths from current DesiredSize values, counting a part or separator only
            // when its flag combination shows it; leftWidth covers the left-hand parts and
            // sumWidth adds the icon. Called after step one and again after the re-measure.
            void calcWidths()
            {
                desiredLeftSeparatorWidth = (ShowTypes && ShowExchanges) ? LeftSeparator.DesiredSize.Width : 0;
                desiredMiddleSeparatorWidth = ((ShowTypes || ShowExchanges) && ShowDataProviders) ? MiddleSeparator.DesiredSize.Width : 0;

                desiredTypesWidth = ShowTypes ? container.DesiredSize.Width : 0;
                desiredExchangesWidth = ShowExchanges ? container2.DesiredSize.Width : 0;
                desiredDataProvidersWidth = ShowDataProviders ? container3.DesiredSize.Width : 0;

                leftWidth = desiredTypesWidth + desiredExchangesWidth + desiredDataProvidersWidth + desiredLeftSeparatorWidth + desiredMiddleSeparatorWidth;

                sumWidth = leftWidth + iconWidth;
            }

            calcWidths();

            // Swapping the group for the icon may already be enough; shaders stay hidden.
            if (sumWidth < availableSize.Width)
            {
                // shaders are excess in such case
                SetVisibility(TypesShader, false);
                SetVisibility(ExchangesShader, false);
                SetVisibility(DataProvidersShader, false);

                var resultWidth = double.IsInfinity(availableSize.Width) ? sumWidth : availableSize.Width;
                return new Size(resultWidth, calculatedHeight);
            }

            // second step: titles are not visible now as well as shaders, all blocks are measured as if both of them are collapsed

            clearRunText(ShowTypes, TypesTitle);
            clearRunText(ShowExchanges, ExchangesTitle);
            clearRunText(ShowDataProviders, DataProvidersTitle);

            // Second step: with titles emptied, containers are re-measured unconstrained; ignore
            // keeps calculatedWidth from growing while calculatedHeight keeps its earlier maximum.
            sizeUp(container, ShowTypes, infinitySize, true);
            sizeUp(container2, ShowExchanges, infinitySize, true);
            sizeUp(container3, ShowDataProviders, infinitySize, true);

            calcWidths();

            if (sumWidth < availableSize.Width)
            {
                // shaders are excess in such case
                SetVisibility(TypesShader, false);
                SetVisibility(ExchangesShader, false);
                SetVisibility(DataProvidersShader, false);

                var resultWidth = double.IsInfinity(availableSize.Width) ? sumWidth : availableSize.Width;
                return new Size(resultWidth, calculatedHeight);
            }

            // third step: divide available space beetween blocks taking into account their desired width
            // (desired width always greater that width of their titles)
            var remainWidthToSpend = availableSize.Width - iconWidth;
            // Only separators shown in step one are subtracted; the icon width was taken off
            // above.
            if (LeftSeparator.Visibility == Visibility.Visible) { remainWidthToSpend -= LeftSeparator.DesiredSize.Width; }
            if (MiddleSeparator.Visibility == Visibility.Visible) { remainWidthToSpend -= MiddleSeparator.DesiredSize.Width; }

            // Every shown container shrinks by the same factor. For example, available 300, icon
            // 20 and two 7-wide separators leave 266; containers of 150, 100 and 90 give k = 266 /
            // 340 ≈ 0.782, so types get about 117.4 and exchanges about 78.2.
            var k = remainWidthToSpend / (leftWidth - desiredLeftSeparatorWidth - desiredMiddleSeparatorWidth); // distribution coefficient

            var calculatedRemainWidth = remainWidthToSpend;
            if (ShowTypes)
            {
                // calc with visible shaders
                var WidthWithShader = container.DesiredSize.Width;

                var width = WidthWithShader * k;
                calculatedRemainWidth -= width;

                SetVisibility(TypesShader, true);

                var newSize = new Size(width, calculatedHeight);
                // Container and shader are measured at the same squeezed width; ArrangeOverride
                // later narrows the shader to at most ShaderBorderWidth.
                container.Measure(newSize);
                TypesShader?.Measure(newSize);
            }

            if (ShowExchanges)
            {
                // calc with visible shaders
                var WidthWithShader = container2.DesiredSize.Width;

                var width = WidthWithShader * k;
                calculatedRemainWidth -= width;

                SetVisibility(ExchangesShader, true);

                var newSize = new Size(width, calculatedHeight);
                container2.Measure(newSize);
                ExchangesShader?.Measure(newSize);
            }

            // Data providers take whatever the first two left; in the example above that is 266 −
            // 117.4 − 78.2 ≈ 70.4.
            if (ShowDataProviders)
            {
                // calc with visible shaders
                var width = calculatedRemainWidth;

                SetVisibility(DataProvidersShader, true);

                var newSize = new Size(width, calculatedHeight);
                container3.Measure(newSize);
                DataProvidersShader?.Measure(newSize);
            }

            return new Size(availableSize.Width, calculatedHeight);
        }

        /// <summary>
        /// Collapsed rather than hidden, so a hidden part takes no space; null is ignored, and the
        /// property is written only when it changes.
        /// </summary>
        internal static void SetVisibility(FrameworkElement elem, bool visible)
        {
            if (elem == null) { return; }

            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (elem.Visibility == visibility) { return; }

            elem.Visibility = visibility;
        }

        #endregion // MeasureOverride

        #region ArrangeOverride

        /// <summary>
        /// Right-hand elements go from the right edge leftward, then containers and separators from
        /// x = 0 rightward, each vertically centred. If containers still exceed finalSize, they are
        /// squeezed by the same proportional rule as measure.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // 
            // Size -> [<-margin left(5)> [typesTitle -> typesTree (result union) : ShaderTypes] <-separator leftSeparator(2+3+2)> [exchangesTitle -> exchangesTree (result union) : ShaderExchanges] <-separator middleSeparator(2+3+2)> [ProvidersTitle -> dataProvidersTree (result union), ignore visible ? : ShaderProviders] <-margin> [expiredIcon] [permissionedIcon]<-margin right(15)>
            //      min width = length [margins] + long[titles]        
            //

            double elementWidth(FrameworkElement elem) => elem.Visibility == Visibility.Visible ? elem.DesiredSize.Width : 0;

            var container = TypesContainer ?? TypesBlock;
            var container2 = ExchangesContainer ?? ExchangesBlock;
            var container3 = DataProvidersContainer ?? DataProvidersBlock;

            var typesWidth = elementWidth(container);
            var leftSepWidth = elementWidth(LeftSeparator);
            var middleSepWidth = elementWidth(MiddleSeparator);
            var exchangesWidth = elementWidth(container2);
            var dataWidth = elementWidth(container3);

            var desiredFullWidth = typesWidth + leftSepWidth + exchangesWidth + dataWidth + middleSepWidth;

            // Right-hand reserve: the icon alone when shown, otherwise the visible expired,
            // separator and permissioned widths.
            double iconWidth;
            if (RightIcon.Visibility == Visibility.Visible)
            {
                iconWidth = RightIcon.DesiredSize.Width;
            }
            else
            {
                iconWidth = elementWidth(PermissionedBlock);
                iconWidth += elementWidth(RightSeparator);
                iconWidth += elementWidth(ExpiredBlock);
            }

            var targetSize = finalSize;

            var additionalRemainWidth = finalSize.Width - iconWidth - leftSepWidth - middleSepWidth;
            // Width left for containers is below their combined desired width: types and exchanges
            // scale by k and data providers take the rest. For example, 200 left for 100, 60 and
            // 90 gives k = 0.8 and widths 80, 48 and 72.
            if (additionalRemainWidth < desiredFullWidth - leftSepWidth - middleSepWidth)
            {
                var k = additionalRemainWidth / (desiredFullWidth - leftSepWidth - middleSepWidth); // distribution coefficient

                if (container.Visibility == Visibility.Visible) { typesWidth *= k; }
                if (container2.Visibility == Visibility.Visible) { exchangesWidth *= k; }
                dataWidth = additionalRemainWidth - typesWidth - exchangesWidth;

                var additionalWidth = desiredFullWidth + iconWidth;
                // The returned width is the larger of finalSize and the desired content plus
                // reserve; rectangles are still placed against finalSize.
                var resultWidth = Math.Max(finalSize.Width, additionalWidth);

                targetSize = new Size(resultWidth, finalSize.Height);
            }

            // Right-hand placement starts one unit inside the right edge and moves left by each
            // arranged width.
            var currentRightX = finalSize.Width - 1;
            Rect calculateRect(FrameworkElement elem, double targetWidth, double startX)
            {
                var elemHeight = elem.DesiredSize.Height;
                // Centres vertically: a 20-high element in a 30-high row gets top 5.
                var topY = (finalSize.Height - elemHeight) / 2;
                var result = new Rect(startX, topY, targetWidth, elemHeight);
                return result;
            }
            // Collapsed elements take no space; the call order below sets right-to-left order, so
            // ExpiredBlock ends leftmost.
            void arrangeElementRight(FrameworkElement elem)
            {
                if (elem.Visibility == Visibility.Collapsed) { return; }
                var targetWidth = elem.DesiredSize.Width;
                var startX = currentRightX - targetWidth;
                var rect = calculateRect(elem, targetWidth, startX);
                elem.Arrange(rect);
                currentRightX -= rect.Width;
            }

            var currentLeftX = 0.0;
            // Places elem at currentLeftX with the given width and advances by it; a visible
            // overlay covers the last min(width, ShaderBorderWidth) units of that rectangle.
            void arrangeElementLeft(FrameworkElement elem, double targetWidth, FrameworkElement overlay)
            {
                if (elem == null || elem.Visibility == Visibility.Collapsed) { return; }
                var rect = calculateRect(elem, targetWidth, currentLeftX);
                elem.Arrange(rect);
                currentLeftX += rect.Width;
                if (overlay != null && overlay.Visibility == Visibility.Visible)
                {
                    var overlayWidth = Math.Min(rect.Width, ShaderBorderWidth);
                    // Shifted one unit past the element's end: a rect at 0 with width 117.4 gives
                    // a 25-wide shader from 93.4, and a 10-wide rect a 10-wide shader from 1.
                    var overlayStartX = rect.X + rect.Width - overlayWidth + 1;
                    var backgroundRect = new Rect(overlayStartX, rect.Y, overlayWidth, rect.Height);
                    overlay.Arrange(backgroundRect);
                }
            }

            if (RightIcon.Visibility == Visibility.Visible) { arrangeElementRight(RightIcon); }
            else
            {
                arrangeElementRight(PermissionedBlock);
                arrangeElementRight(RightSeparator);
                arrangeElementRight(ExpiredBlock);
            }

            // Separators keep their desired widths; containers take the widths computed above,
            // possibly scaled.
            arrangeElementLeft(container, typesWidth, TypesShader);
            arrangeElementLeft(LeftSeparator, LeftSeparator.DesiredSize.Width, overlay: null);
            arrangeElementLeft(container2, exchangesWidth, ExchangesShader);
            arrangeElementLeft(MiddleSeparator, MiddleSeparator.DesiredSize.Width, overlay: null);
            arrangeElementLeft(container3, dataWidth, DataProvidersShader);

            return targetSize;
        }

        #endregion // ArrangeOverride
    }
}
