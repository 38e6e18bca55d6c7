/*
 * Implements a WPF font-selection control that keeps one selected Typeface in sync with separate
 * family, style, weight, stretch, bold and italic properties, and with two template list boxes.
 * Changing SelectedTypeface pushes its parts into the other properties and rebuilds the family's
 * face list. Changing the family, bold or italic picks a suitable face and assigns it through
 * SetOverrideTypeface. Two instance flags, _suppressTypefaceChange and _suppressBoldItalicChange,
 * stop these property callbacks from re-entering one another. A template popup saves the typeface
 * when it opens and restores it when Escape is pressed; a nested converter turns a Typeface into a
 * display name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;
using Ellevo.Presentation;


namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Template parts are looked up by name in OnApplyTemplate; the control still works without
    /// them, with only the dependency properties and events active.
    /// </summary>
    public class FontPicker : Control
    {
        public static readonly DependencyProperty SelectedFontFamilyProperty;
        public static readonly DependencyProperty SelectedFontStyleProperty;
        public static readonly DependencyProperty SelectedFontWeightProperty;
        public static readonly DependencyProperty SelectedFontStretchProperty;
        public static readonly DependencyProperty SelectedFontSizeProperty;
        /// <summary>
        /// Holds the face that is actually chosen; the family, style, weight, stretch, IsBold and
        /// IsItalic properties are derived from it in OnSelectedTypefaceChanged.
        /// </summary>
        public static readonly DependencyProperty SelectedTypefaceProperty;
        public static readonly DependencyProperty IsBoldProperty;
        public static readonly DependencyProperty IsItalicProperty;
        /// <summary>
        /// Raised on every SelectedTypeface change, including those made while synchronisation is
        /// suppressed, and bubbles up the element tree.
        /// </summary>
        public static readonly RoutedEvent TypefaceChangedEvent;
        public static readonly RoutedEvent FontSizeChangedEvent;

        /// <summary>
        /// A shared, stateless converter instance for bindings that show a Typeface as text;
        /// ConverterParameter true adds the family name in front.
        /// </summary>
        public static IValueConverter TypefaceNameExtractor { get; }

        /// <summary>
        /// The size list is built here once and shared by all instances. Registering
        /// DefaultStyleKey lets a theme style keyed by FontPicker supply the template.
        /// </summary>
        static FontPicker()
        {
            TypefaceNameExtractor = new TypefaceNameConverter();

            // The list is copied from the 21 StandardFontSizes values; the read-only wrapper is a
            // view over the same list, so trimming it afterwards does not affect callers.
            _fontSizes = new List<double>(StandardFontSizes);
            _fontSizesReadOnly = new ReadOnlyCollection<double>(_fontSizes);
            _fontSizes.TrimExcess();

            // Every property is registered without extra metadata options, so changes reach the
            // controls only through the static callbacks below. SelectedTypeface, IsBold and
            // IsItalic are registered without an explicit default.
            var helper = default(PropertyHelper<FontPicker>);
            helper
                .Register(ref SelectedFontFamilyProperty, nameof(SelectedFontFamily), SystemFonts.MenuFontFamily,
                    FrameworkPropertyMetadataOptions.None, OnSelectedFontFamilyPropertyChanged)
                .Register(ref SelectedFontStyleProperty, nameof(SelectedFontStyle), SystemFonts.MenuFontStyle,
                    FrameworkPropertyMetadataOptions.None, OnSelectedFontStylePropertyChanged)
                .Register(ref SelectedFontWeightProperty, nameof(SelectedFontWeight), SystemFonts.MenuFontWeight,
                    FrameworkPropertyMetadataOptions.None, OnSelectedFontWeightPropertyChanged)
                .Register(ref SelectedFontStretchProperty, nameof(SelectedFontStretch), FontStretches.Normal,
                    FrameworkPropertyMetadataOptions.None, OnSelectedFontStretchPropertyChanged)
                .Register(ref SelectedFontSizeProperty, nameof(SelectedFontSize), SystemFonts.MenuFontSize,
                    FrameworkPropertyMetadataOptions.None, OnSelectedFontSizePropertyChanged)
                .Register<Typeface>(ref SelectedTypefaceProperty, nameof(SelectedTypeface),
                    FrameworkPropertyMetadataOptions.None, OnSelectedTypefacePropertyChanged)
                .Register<bool>(ref IsBoldProperty, nameof(IsBold), FrameworkPropertyMetadataOptions.None,
                    OnIsBoldPropertyChanged)
                .Register<bool>(ref IsItalicProperty, nameof(IsItalic), FrameworkPropertyMetadataOptions.None,
                    OnIsItalicPropertyChanged);

            // Both events bubble. Handlers for the typeface event receive
            // TypefaceChangedEventArgs; the size event carries plain RoutedEventArgs.
            TypefaceChangedEvent = EventManager.RegisterRoutedEvent(
                nameof(SelectedTypefaceChanged), RoutingStrategy.Bubble, typeof(TypefaceChangedEventHandler), typeof(FontPicker));
            FontSizeChangedEvent = EventManager.RegisterRoutedEvent(
                nameof(SelectedFontSizeChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FontPicker));

            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(FontPicker), new FrameworkPropertyMetadata(typeof(FontPicker)));
        }

        /// <summary>
        /// Each instance takes its own snapshot of the installed families, so fonts installed later
        /// show up only in newly created pickers.
        /// </summary>
        public FontPicker()
        {
            _availableFamilies = new List<FontFamily>(Fonts.SystemFontFamilies);
            _availableFamiliesReadOnly = new ReadOnlyCollection<FontFamily>(_availableFamilies);
            // The sort is ordinal on Source, so it compares character codes: "Zeta" sorts before
            // "alpha" because uppercase letters come first. The read-only wrapper made just above
            // sees the sorted order.
            _availableFamilies.Sort((item1, item2) => string.CompareOrdinal(item1.Source, item2.Source));
            _availableFamilies.TrimExcess();

            _familyTypefaces = new SuppressableObservableCollection<Typeface>();
            _familyTypefacesReadOnly = new ReadOnlyObservableCollection<Typeface>(_familyTypefaces);
            // The face list is filled from the default family, and a matching face is chosen.
            // Because the typeface flag is still clear, that choice runs the full synchronisation
            // in OnSelectedTypefaceChanged and raises SelectedTypefaceChanged during construction.
            UpdateFamilyTypefaces(SelectedFontFamily);
        }

        /// <summary>
        /// The getter uses "as", so a value that is not a FontFamily reads as null. A null family
        /// leaves the face list empty in UpdateFamilyTypefaces.
        /// </summary>
        public FontFamily SelectedFontFamily
        {
            get { return GetValue(SelectedFontFamilyProperty) as FontFamily; }
            set { SetValue(SelectedFontFamilyProperty, value); }
        }

        public FontStyle SelectedFontStyle
        {
            get { return (FontStyle)GetValue(SelectedFontStyleProperty); }
            set { SetValue(SelectedFontStyleProperty, value); }
        }

        public FontWeight SelectedFontWeight
        {
            get { return (FontWeight)GetValue(SelectedFontWeightProperty); }
            set { SetValue(SelectedFontWeightProperty, value); }
        }

        public FontStretch SelectedFontStretch
        {
            get { return (FontStretch)GetValue(SelectedFontStretchProperty); }
            set { SetValue(SelectedFontStretchProperty, value); }
        }

        public double SelectedFontSize
        {
            get { return (double)GetValue(SelectedFontSizeProperty); }
            set { SetValue(SelectedFontSizeProperty, value); }
        }

        /// <summary>
        /// Assigning null resets the family, style, weight and stretch to the system menu font,
        /// with stretch Normal, and clears IsBold and IsItalic.
        /// </summary>
        public Typeface SelectedTypeface
        {
            get { return GetValue(SelectedTypefaceProperty) as Typeface; }
            set { SetValue(SelectedTypefaceProperty, value); }
        }

        /// <summary>
        /// A fixed list of suggested sizes; nothing in this class limits SelectedFontSize to these
        /// values.
        /// </summary>
        public ReadOnlyCollection<double> FontSizes
        {
            get { return _fontSizesReadOnly; }
        }

        /// <summary>
        /// Writes a boxed bool. A true value asks OnIsBoldChanged for a Bold face of the current
        /// style. It reads back true only when the selected weight is exactly Bold, so a SemiBold
        /// face gives false.
        /// </summary>
        public bool IsBold
        {
            get { return (bool)GetValue(IsBoldProperty); }
            set { SetValue(IsBoldProperty, BooleanBoxes.Box(value)); }
        }

        public bool IsItalic
        {
            get { return (bool)GetValue(IsItalicProperty); }
            set { SetValue(IsItalicProperty, BooleanBoxes.Box(value)); }
        }

        /// <summary>
        /// Sorted, read-only snapshot of the system families taken in the constructor; the family
        /// list box binds its ItemsSource here.
        /// </summary>
        public ReadOnlyCollection<FontFamily> AvailableFamilies
        {
            get { return _availableFamiliesReadOnly; }
        }

        /// <summary>
        /// Rebuilt by UpdateFamilyTypefaces whenever the family or typeface is resynchronised; the
        /// typeface list box binds its ItemsSource here.
        /// </summary>
        public ReadOnlyObservableCollection<Typeface> FamilyTypefaces
        {
            get { return _familyTypefacesReadOnly; }
        }

        /// <summary>
        /// Replacing the popup first detaches the handlers and DataContext from the old one, so a
        /// re-applied template never leaves two popups wired to this control.
        /// </summary>
        protected Popup DropDown
        {
            get { return _dropDown; }
            private set
            {
                if (value == _dropDown)
                {
                    return;
                }

                if (_dropDown != null)
                {
                    _dropDown.KeyDown   -= OnDropDownKeyDown;
                    _dropDown.Opened    -= OnDropDownOpened;
                    _dropDown.DataContext = null;
                }

                _dropDown = value;

                if (_dropDown != null)
                {
                    _dropDown.DataContext = this;
                    _dropDown.Opened      += OnDropDownOpened;
                    _dropDown.KeyDown     += OnDropDownKeyDown;
                }
            }
        }

        /// <summary>
        /// The family list box is bound to AvailableFamilies, and its SelectedItem to
        /// SelectedFontFamily. SelectedItem binds two-way by default, so choosing a row writes the
        /// family back to this control.
        /// </summary>
        protected ListBox FamilyList
        {
            get { return _familyList; }
            private set
            {
                if (value == _familyList)
                {
                    return;
                }

                // Bindings are removed only while the old list's DataContext is still this
                // control, so a list whose DataContext was changed elsewhere keeps its bindings.
                if (_familyList != null && _familyList.DataContext == this)
                {
                    BindingOperations.ClearBinding(_familyList, ItemsControl.ItemsSourceProperty);
                    BindingOperations.ClearBinding(_familyList, Selector.SelectedItemProperty);
                    _familyList.DataContext =   null;
                }

                _familyList = value;

                if (_familyList != null)
                {
                    _familyList.DataContext = this;
                    _familyList.SetBinding(ItemsControl.ItemsSourceProperty,
                        new Binding(nameof(AvailableFamilies)) { Source = this });
                    _familyList.SetBinding(Selector.SelectedItemProperty,
                        new Binding {Path = new PropertyPath(SelectedFontFamilyProperty), Source = this });
                }
            }
        }

        /// <summary>
        /// The same wiring as FamilyList, but bound to FamilyTypefaces and SelectedTypeface, so
        /// picking a face row drives OnSelectedTypefaceChanged.
        /// </summary>
        protected ListBox TypefaceList
        {
            get { return _typefaceList; }
            private set
            {
                if (value == _typefaceList)
                {
                    return;
                }

                if (_typefaceList != null  && _typefaceList.DataContext == this)
                {
                    BindingOperations.ClearBinding(_typefaceList, ItemsControl.ItemsSourceProperty);
                    BindingOperations.ClearBinding(_typefaceList, Selector.SelectedItemProperty);
                    _typefaceList.DataContext = null;
                }

                _typefaceList = value;

                if (_typefaceList != null)
                {
                    _typefaceList.DataContext = this;
                    _typefaceList.SetBinding(ItemsControl.ItemsSourceProperty,
                        new Binding(nameof(FamilyTypefaces)) { Source = this });
                    // Selection works because UpdateFamilyTypefaces leaves the selected face
                    // inside FamilyTypefaces whenever the family contains it.
                    _typefaceList.SetBinding(Selector.SelectedItemProperty,
                        new Binding {Path = new PropertyPath(SelectedTypefaceProperty), Source = this });
                }
            }
        }

        public event TypefaceChangedEventHandler SelectedTypefaceChanged
        {
            add { AddHandler(TypefaceChangedEvent, value); }
            remove { RemoveHandler(TypefaceChangedEvent, value); }
        }

        public event RoutedEventHandler SelectedFontSizeChanged
        {
            add { AddHandler(FontSizeChangedEvent, value); }
            remove { RemoveHandler(FontSizeChangedEvent, value); }
        }

        /// <summary>
        /// A missing part, or one of the wrong type, gives null from the "as" casts, which detaches
        /// the previous part through the setters.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var template = Template;
            if (template != null)
            {
                DropDown    = template.FindName("PART_DropDown", this) as Popup;
                FamilyList  = template.FindName("PART_FamilyList", this) as ListBox;
                TypefaceList = template.FindName("PART_TypefaceList", this) as ListBox;
            }
            else
            {
                // With no template, all three parts are released, so the old popup and lists stop
                // raising events into this control.
                DropDown = null;
                FamilyList = null;
                TypefaceList = null;
            }
        }

        /// <summary>
        /// Iterated only once, by the static constructor; the values run from 4 to 72 points.
        /// </summary>
        protected static IEnumerable<double> StandardFontSizes
        {
            get
            {
                yield return 4d;
                yield return 6d;
                yield return 7d;
                yield return 8d;
                yield return 9d;
                yield return 10d;
                yield return 11d;
                yield return 12d;
                yield return 13d;
                yield return 14d;
                yield return 16d;
                yield return 18d;
                yield return 20d;
                yield return 22d;
                yield return 24d;
                yield return 28d;
                yield return 32d;
                yield return 36d;
                yield return 40d;
                yield return 48d;
                yield return 72d;
            }
        }

        /// <summary>
        /// Refills FamilyTypefaces from the family and selects a face in this order:
        /// selectedTypeface if the family contains it; otherwise the first face matching the
        /// current SelectedFontStyle and SelectedFontWeight; then a Normal-style face; then the
        /// first face; and finally a synthesized face with Normal stretch. With a null family the
        /// list stays empty and selectedTypeface is selected unchanged.
        /// </summary>
        private void UpdateFamilyTypefaces(FontFamily family, Typeface selectedTypeface = null)
        {
            var style = SelectedFontStyle;
            var weight = SelectedFontWeight;
            var found = default(Typeface);

            // The clear and refill run inside the section returned by SuppressUpdatesSection,
            // which is disposed only after the new typeface is set.
            using (var upd = _familyTypefaces.SuppressUpdatesSection())
            {
                _familyTypefaces.Clear();
                if (family != null)
                {
                    var firstAny = default(Typeface);
                    var firstNormal = default(Typeface);

                    foreach (var tf in family.GetTypefaces())
                    {
                        // The passed-in instance is stored in place of the equal face the family
                        // returned, so the list holds the same object that SelectedTypeface will
                        // refer to.
                        if (tf.Equals(selectedTypeface))
                        {
                            _familyTypefaces.Add(selectedTypeface);
                            found = selectedTypeface;
                        }
                        else
                        {
                            _familyTypefaces.Add(tf);
                        }

                        var tfSt = tf.Style;
                        var tfWei = tf.Weight;

                        // A preferred typeface found earlier in the loop is not replaced by a
                        // later style and weight match.
                        if (found == null && tfSt == style && tfWei == weight)
                        {
                            found = tf;
                        }

                        if (firstAny == null)
                        {
                            firstAny = tf;
                        }

                        // The first Normal-style face is taken, then replaced by any later face
                        // that is Normal in both style and weight. Faces Bold, Regular and Italic,
                        // in that order, give Regular; faces Bold and Italic give Bold.
                        if (tfSt == FontStyles.Normal)
                        {
                            if (firstNormal == null)
                            {
                                firstNormal = tf;
                            }
                            else if (tfWei == FontWeights.Normal)
                            {
                                firstNormal = tf;
                            }
                        }
                    }

                    if (found == null)
                    {
                        found = firstNormal ?? firstAny;

                        if (found == null)
                        {
                            // This branch runs only when the family reports no faces; the new
                            // Typeface uses the current style and weight but does not appear in
                            // FamilyTypefaces.
                            found = new Typeface(family, style, weight, FontStretches.Normal);
                        }
                    }
                }
                // The choice goes through SetOverrideTypeface, so IsBold and IsItalic callbacks
                // are not triggered by it. Any resulting OnSelectedTypefaceChanged either
                // resynchronises everything, when its flag is clear, or only raises the event.
                SetOverrideTypeface(found ?? selectedTypeface);
            }
        }

        /// <summary>
        /// IsBold and IsItalic are kept from reacting while SelectedTypeface changes; the flag is
        /// reset to false afterwards, not to its previous value.
        /// </summary>
        private void SetOverrideTypeface(Typeface typeface)
        {
            _suppressBoldItalicChange = true;
            SelectedTypeface = typeface;
            _suppressBoldItalicChange = false;
        }

        /// <summary>
        /// Selects the family in the list, scrolls to it and moves keyboard focus to its row when
        /// the row container has already been generated; with no row yet, only selection and
        /// scrolling take place.
        /// </summary>
        protected static void FocusFontFamilyItem(ListBox list, FontFamily family)
        {
            if (list == null)
            {
                return;
            }

            // "as" binds tighter than "??", so a null family falls back to the list's current
            // selection, cast to FontFamily.
            var selected = family ?? list.SelectedValue as FontFamily;
            if (selected != null)
            {
                list.SelectedValue = selected;
                list.ScrollIntoView(selected);

                // ContainerFromItem returns null for rows that have not been generated, which is
                // why the focus steps are skipped in that case.
                var item = list.ItemContainerGenerator.ContainerFromItem(selected) as ListBoxItem;
                if (item != null)
                {
                    list.ScrollIntoView(selected);
                    item.Focus();

                    IInputElement focus = item ?? (IInputElement) list;
                    if (focus != null)
                    {
                        Keyboard.Focus(focus);
                    }
                }
            }
        }

        /// <summary>
        /// The current typeface is saved so that Escape can restore it. Focusing is queued at
        /// ApplicationIdle so the popup's content has a chance to lay out and create its rows
        /// before the lookup.
        /// </summary>
        protected virtual void OnDropDownOpened(object sender, EventArgs e)
        {
            _reserveTypeface = SelectedTypeface;

            var list = FamilyList;
            if (list != null)
            {
                // A null family is passed, so FocusFontFamilyItem focuses whatever the family list
                // currently has selected.
                Dispatcher.BeginInvoke(__focusFontFamilyItemDelegate, DispatcherPriority.ApplicationIdle, list, null);
            }
        }
		
        /// <summary>
        /// Return, Escape and BrowserBack all close the popup and mark the key handled; only Escape
        /// also undoes the changes made while it was open.
        /// </summary>
        protected virtual void OnDropDownKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Return:
                case Key.Escape:
                case Key.BrowserBack:
                    {
                        e.Handled = true;

                        // The popup that raised the event is preferred; the DropDown part is used
                        // when the sender is some other element.
                        var popup = (sender as Popup) ?? DropDown;
                        if (popup != null)
                        {
                            popup.IsOpen = false;
                        }

                        // Closing happens before the restore, so SelectedTypefaceChanged for the
                        // restore is raised after the popup is already closed.
                        if (e.Key == Key.Escape && _reserveTypeface != null)
                        {
                            SelectedTypeface = _reserveTypeface;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// A family change from outside rebuilds the face list and picks a face for the new family.
        /// A change made by OnSelectedTypefaceChanged, seen through the flag, skips the rebuild
        /// because that method rebuilds once itself after setting every property.
        /// </summary>
        protected virtual void OnSelectedFontFamilyChanged(FontFamily oldValue, FontFamily newValue)
        {
            var wasSuppressed = _suppressTypefaceChange;
            _suppressTypefaceChange = true;
            try
            {
                // While the rebuild runs, the flag is set, so the resulting typeface change only
                // raises its event; it does not rewrite style, weight, IsBold or IsItalic.
                if (!wasSuppressed)
                {
                    UpdateFamilyTypefaces(newValue);
                }
            }
            finally
            {
                _suppressTypefaceChange = wasSuppressed;
            }
        }

        protected virtual void OnSelectedFontStyleChanged(FontStyle oldValue, FontStyle newValue)
        {
        }

        protected virtual void OnSelectedFontWeightChanged(FontWeight oldValue, FontWeight newValue)
        {
        }

        protected virtual void OnSelectedFontStretchChanged(FontStretch oldValue, FontStretch newValue)
        {
        }

        /// <summary>
        /// Only raises the routed event; the size has no effect on the typeface or on the lists.
        /// </summary>
        protected virtual void OnSelectedFontSizeChanged(double oldValue, double newValue)
        {
            RaiseEvent(new RoutedEventArgs(FontSizeChangedEvent, this));
        }

        /// <summary>
        /// When not re-entered, writes the new face's parts into the family, style, weight,
        /// stretch, IsBold and IsItalic properties, then rebuilds the face list around it. Both
        /// flags are set so the family, bold and italic callbacks do not pick another face
        /// meanwhile. The change event is raised in every case.
        /// </summary>
        protected virtual void OnSelectedTypefaceChanged(Typeface oldValue, Typeface newValue)
        {
            if (!_suppressTypefaceChange)
            {
                _suppressTypefaceChange  = true;
                _suppressBoldItalicChange = true;
                try
                {
                    // Italic style and Bold weight give IsItalic and IsBold true; Oblique or
                    // SemiBold give false.
                    if (newValue != null)
                    {
                        SelectedFontFamily  = newValue.FontFamily;
                        SelectedFontStyle   = newValue.Style;
                        SelectedFontWeight  = newValue.Weight;
                        SelectedFontStretch = newValue.Stretch;

                        IsBold      = newValue.Weight == FontWeights.Bold;
                        IsItalic    = newValue.Style == FontStyles.Italic;
                    }
                    else
                    {
                        SelectedFontFamily  = SystemFonts.MenuFontFamily;
                        SelectedFontStyle   = SystemFonts.MenuFontStyle;
                        SelectedFontWeight  = SystemFonts.MenuFontWeight;
                        SelectedFontStretch = FontStretches.Normal;

                        IsBold              = false;
                        IsItalic            = false;
                    }

                    // The rebuild runs after the style and weight are set, so the match step
                    // inside it compares against the new face's values.
                    UpdateFamilyTypefaces(SelectedFontFamily, newValue);
                }
                finally
                {
                    _suppressBoldItalicChange = false;
                    _suppressTypefaceChange = false;
                }
            }

            // NOTE: Matching property, not FontSize
            RaiseEvent(new TypefaceChangedEventArgs(this, oldValue, newValue));
        }

        /// <summary>
        /// Looks in the current family for a face with the present style and the requested weight,
        /// Bold or Normal, and synthesizes one with Normal stretch if none exists. With no typeface
        /// selected, the style defaults to Normal.
        /// </summary>
        protected virtual void OnIsBoldChanged(bool newValue)
        {
            if (_suppressBoldItalicChange)
            {
                return;
            }

            var weight = newValue ? FontWeights.Bold : FontWeights.Normal;
            var any = SelectedTypeface;
            // If the selected weight already equals the target, nothing changes; for example,
            // unchecking bold on a SemiBold face leaves it alone because SemiBold differs from
            // Normal.
            if (any == null || any.Weight != weight)
            {
                var style = (any == null) ? FontStyles.Normal : any.Style;
                foreach (var typeface in _familyTypefaces)
                {
                    if (typeface.Style == style && typeface.Weight == weight)
                    {
                        SetOverrideTypeface(typeface);
                        return;
                    }
                }

                // SetOverrideTypeface still lets OnSelectedTypefaceChanged synchronise the other
                // properties and rebuild the list, so the synthesized face is then kept as the
                // preferred one.
                SetOverrideTypeface(new Typeface(SelectedFontFamily, style, weight, FontStretches.Normal));
            }
        }

        /// <summary>
        /// Mirrors OnIsBoldChanged with style and weight swapped: it keeps the current weight, or
        /// Normal if there is no typeface, and looks for an Italic or Normal style.
        /// </summary>
        protected virtual void OnIsItalicChanged(bool newValue)
        {
            if (_suppressBoldItalicChange)
            {
                return;
            }

            var style = newValue ? FontStyles.Italic : FontStyles.Normal;
            var any = SelectedTypeface;
            if (any == null || any.Style != style)
            {
                var weight = (any == null) ? FontWeights.Normal : any.Weight;
                foreach (var typeface in _familyTypefaces)
                {
                    if (typeface.Weight == weight && typeface.Style == style)
                    {
                        SetOverrideTypeface(typeface);
                        return;
                    }
                }

                SetOverrideTypeface(new Typeface(SelectedFontFamily, style, weight, FontStretches.Normal));
            }
        }

        /// <summary>
        /// The static callbacks only cast the sender and forward the typed old and new values to
        /// the overridable instance methods.
        /// </summary>
        private static void OnSelectedFontFamilyPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (FontPicker)obj;
            ctrl.OnSelectedFontFamilyChanged(e.OldValue as FontFamily, e.NewValue as FontFamily);
        }

        private static void OnSelectedFontStylePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (FontPicker)obj;
            ctrl.OnSelectedFontStyleChanged((FontStyle)e.OldValue, (FontStyle)e.NewValue);
        }

        private static void OnSelectedFontWeightPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (FontPicker)obj;
            ctrl.OnSelectedFontWeightChanged((FontWeight)e.OldValue, (FontWeight)e.NewValue);
        }

        private static void OnSelectedFontStretchPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (FontPicker)obj;
            ctrl.OnSelectedFontStretchChanged((FontStretch)e.OldValue, (FontStretch)e.NewValue);
        }

        private static void OnSelectedFontSizePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (FontPicker)obj;
            ctrl.OnSelectedFontSizeChanged((double)e.OldValue, (double)e.NewValue);
        }

        private static void OnSelectedTypefacePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (FontPicker)obj;
            ctrl.OnSelectedTypefaceChanged(e.OldValue as Typeface, e.NewValue as Typeface);
        }

        /// <summary>
        /// Only the new value is forwarded; the bold and italic handlers do not need the old one.
        /// </summary>
        private static void OnIsBoldPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (FontPicker)obj;
            ctrl.OnIsBoldChanged((bool)e.NewValue);
        }

        private static void OnIsItalicPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (FontPicker)obj;
            ctrl.OnIsItalicChanged((bool)e.NewValue);
        }

        /// <summary>
        /// The mutable lists are private; callers see them only through read-only wrappers built
        /// over the same instances.
        /// </summary>
        private readonly List<FontFamily> _availableFamilies;
        private readonly ReadOnlyCollection<FontFamily> _availableFamiliesReadOnly;

        /// <summary>
        /// The per-instance face list, refilled in place so bindings on FamilyTypefaces stay
        /// attached.
        /// </summary>
        private readonly SuppressableObservableCollection<Typeface> _familyTypefaces;
        private readonly ReadOnlyObservableCollection<Typeface> _familyTypefacesReadOnly;

        private static readonly List<double> _fontSizes;
        private static readonly ReadOnlyCollection<double> _fontSizesReadOnly;

        private Popup _dropDown;
        private ListBox _familyList;
        private ListBox _typefaceList;

        /// <summary>
        /// Set while OnSelectedTypefaceChanged or OnSelectedFontFamilyChanged is synchronising, so
        /// each one skips the rebuild the other would repeat.
        /// </summary>
        private bool _suppressTypefaceChange;
        /// <summary>
        /// Set while the typeface itself drives IsBold and IsItalic, so their callbacks do not pick
        /// another face.
        /// </summary>
        private bool _suppressBoldItalicChange;

        /// <summary>
        /// The static delegate is created once and reused for each Dispatcher.BeginInvoke.
        /// </summary>
        private static readonly Action<ListBox, FontFamily> __focusFontFamilyItemDelegate = FocusFontFamilyItem;

        /// <summary>
        /// Saved when the popup opens and used only by Escape; it stays set after the popup closes.
        /// </summary>
        private Typeface _reserveTypeface;

        /// <summary>
        /// Carries the SelectedTypeface values on either side of a change; either can be null.
        /// </summary>
        public class TypefaceChangedEventArgs : RoutedEventArgs
        {
            public TypefaceChangedEventArgs(object source, Typeface oldValue, Typeface newValue)
                : base(TypefaceChangedEvent, source)
            {
                OldTypeface = oldValue;
                NewTypeface = newValue;
            }

            public Typeface NewTypeface { get; private set; }

            public Typeface OldTypeface { get; private set; }
        }

        public delegate void TypefaceChangedEventHandler(object sender, TypefaceChangedEventArgs args);

        /// <summary>
        /// One-way converter for display; ConvertBack always throws NotSupportedException.
        /// </summary>
        private class TypefaceNameConverter : IValueConverter
        {
            public TypefaceNameConverter()
            {
            }

            /// <summary>
            /// Builds text such as "Family (Bold)" when the parameter is true, or just the face
            /// name otherwise. A value that is not a Typeface gives an empty string.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var typeface = value as Typeface;
                if (typeface == null)
                {
                    return string.Empty;
                }

                // Only a boxed true counts; a string "True" in XAML is not a bool and leaves the
                // family name out.
                bool              showFontFamilyName  = parameter is bool && (bool)parameter;
                var               familyName          = default(string);
                var               faceName            = default(string);
                var               sb                  = new StringBuilder();

                // NOTE: No attempt is being made here to implement the entire range of naming standards for OpenType
                //       fonts---only the most common ones are considered
                if (culture != null)
                {
                    // Names are looked up by the culture's IETF tag. A missing family name falls
                    // back to Source, and a missing face name falls back to the first face name in
                    // any language.
                    var language = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
                    if (showFontFamilyName && !typeface.FontFamily.FamilyNames.TryGetValue(language, out familyName))
                    {
                        familyName = typeface.FontFamily.Source;
                    }

                    if (!typeface.FaceNames.TryGetValue(language, out faceName))
                    {
                        faceName = typeface.FaceNames.Values.FirstOrDefault();
                    }
                }
                else if (showFontFamilyName)
                {
                    familyName = typeface.FontFamily.Source;
                }

                // An empty family name turns off the prefix and the parentheses together, so "()"
                // around a face name cannot appear.
                showFontFamilyName &= !string.IsNullOrEmpty(familyName);
                sb.AppendIf(showFontFamilyName, familyName);
                sb.AppendIf(showFontFamilyName, " (");

                if (!string.IsNullOrEmpty(faceName))
                {
                    sb.Append(faceName);
                }
                else
                {
                    // Used when no face name exists, or when culture is null. Style Italic with
                    // weight Bold gives "Italic Bold"; style Normal with weight Normal gives
                    // "Normal".
                    sb.Append(typeface.Style);
                    if (typeface.Weight != FontWeights.Normal)
                    {
                        sb.Append(' ').Append(typeface.Weight);
                    }
                }

                sb.AppendIf(showFontFamilyName, ')');
                return sb.ToString();
            }

            object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
