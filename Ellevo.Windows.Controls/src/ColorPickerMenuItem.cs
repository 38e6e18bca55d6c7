/*
 * Presents a ColorPalette from its template as a menu item. The item shares ColorPalette's
 * StartingColor, SelectedColor, SelectedColorRecord, Alpha and IsAlphaSliderVisible property
 * identifiers through AddOwner. Once the template applies, it binds each of them two-way to the
 * PART_Palette element, so a value set on either side shows on the other. The palette's read-only
 * ColorRecords cannot be bound that way, so it is copied and then tracked by a change listener.
 * SelectedColor changes on the item raise the item's own bubbling SelectedColorChanged event.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using QuadeRex;
using Ellevo.Presentation;

#endregion

namespace Ellevo.Windows.Controls
{
    [TemplatePart(Name = "PART_Palette", Type = typeof(ColorPalette))]
    public class ColorPickerMenuItem : System.Windows.Controls.MenuItem
    {
        public static readonly DependencyProperty ColorRecordsProperty;

        private static readonly DependencyPropertyKey __colorRecordsPropertyKey;
        public static readonly DependencyProperty StartingColorProperty;
        public static readonly DependencyProperty SelectedColorProperty;
        public static readonly DependencyProperty SelectedColorRecordProperty;
        public static readonly DependencyProperty AlphaProperty;
        public static readonly DependencyProperty IsAlphaSliderVisibleProperty;
        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent("SelectedColorChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColorPickerMenuItem));

        static ColorPickerMenuItem()
        {
            PropertyHelper<ColorPickerMenuItem> h = new PropertyHelper<ColorPickerMenuItem>();

            // The read-only ColorRecords copy defaults to the palette's shared default list, so
            // the item has records before any template applies. Each helper call returns the
            // helper used for the next registration.
            h = h.RegisterReadOnly<IEnumerable<ColorRecord>>(
                ref __colorRecordsPropertyKey,
                ref ColorRecordsProperty,
                "ColorRecords",
                new FrameworkPropertyMetadata(ColorPalette.ColorRecordsProperty.DefaultMetadata.DefaultValue));

            h = h.AddOwner(ref StartingColorProperty, ColorPalette.StartingColorProperty);
            // Only SelectedColor gets a change callback here, and that callback raises this item's
            // SelectedColorChanged.
            h = h.AddOwner(
                ref SelectedColorProperty,
                ColorPalette.SelectedColorProperty,
                SelectedColorPropertyChanged);

            h = h.AddOwner(ref SelectedColorRecordProperty, ColorPalette.SelectedColorRecordProperty);
            h = h.AddOwner(ref AlphaProperty, ColorPalette.AlphaProperty);
            h.AddOwner(ref IsAlphaSliderVisibleProperty, ColorPalette.IsAlphaSliderVisibleProperty);
            // Points the default style key at this type, so a theme can supply a style and
            // template that contain PART_Palette.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorPickerMenuItem), new FrameworkPropertyMetadata(typeof(ColorPickerMenuItem)));
        }

        private ColorPalette _palette;
        public ColorPalette Palette
        {
            get
            {
                return this._palette;
            }

            private set
            {
                // Assigning the same palette again is skipped, so the bindings and the listener
                // are not rebuilt.
                if (value == this._palette)
                    return;

                this._palette = value;
                // Bindings are updated before the listener is replaced; a null palette clears all
                // bindings and the copied records.
                this.UpdateBindings(this._palette);

                if (this._palette == null)
                {
                    // Assigning null disposes the old listener through the
                    // ColorRecordsPropertyListener setter.
                    this.ColorRecordsPropertyListener = null;
                    return;
                }

                // The new listener calls OnPaletteColorRecordsChanged whenever the palette's
                // ColorRecords changes, and the setter disposes the listener that watched the
                // previous palette.
                this.ColorRecordsPropertyListener = PropertyHelpers.ToActiveProperty<ColorPalette, IEnumerable<ColorRecord>>(ColorPalette.ColorRecordsProperty, this._palette, this.OnPaletteColorRecordsChanged);
            }
        }
        
        private ActiveProperty<ColorPalette, IEnumerable<ColorRecord>> _colorRecordsPropertyListener;

        private ActiveProperty<ColorPalette, IEnumerable<ColorRecord>> ColorRecordsPropertyListener
        {
            get
            {
                return this._colorRecordsPropertyListener;
            }

            set
            {
                // The guard keeps a listener from being disposed when it is assigned to itself.
                if (value == this._colorRecordsPropertyListener)
                    return;

                this._colorRecordsPropertyListener?.Dispose();
                this._colorRecordsPropertyListener = value;
            }
        }

        public IEnumerable<ColorRecord> ColorRecords
        {
            get { return (IEnumerable<ColorRecord>) this.GetValue(ColorRecordsProperty); }
            private set { this.SetValue(__colorRecordsPropertyKey, value); }
        }

        public Color StartingColor
        {
            get { return (Color)this.GetValue(StartingColorProperty); }
            set { this.SetValue(StartingColorProperty, value); }
        }

        public Color SelectedColor
        {
            get { return (Color)this.GetValue(SelectedColorProperty); }
            set { this.SetValue(SelectedColorProperty, value); }
        }

        public ColorRecord SelectedColorRecord
        {
            get { return (ColorRecord)this.GetValue(SelectedColorRecordProperty); }
            set { this.SetValue(SelectedColorRecordProperty, value); }
        }

        public byte Alpha
        {
            get { return (byte) this.GetValue(AlphaProperty); }
            set { this.SetValue(AlphaProperty, value); }
        }

        public bool IsAlphaSliderVisible
        {
            get { return (bool)this.GetValue(IsAlphaSliderVisibleProperty); }
            set { this.SetValue(IsAlphaSliderVisibleProperty, BooleanBoxes.Box(value)); }
        }

        public event RoutedEventHandler SelectedColorChanged
        {
            add { this.AddHandler(SelectedColorChangedEvent, value); }
            remove { this.RemoveHandler(SelectedColorChangedEvent, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A missing PART_Palette gives null and clears the link, while an element of another
            // type makes the cast throw InvalidCastException.
            Palette = (ColorPalette)GetTemplateChild("PART_Palette");
        }

        private void OnPaletteColorRecordsChanged(DependencyObject sender, object oldValue, object newValue)
        {
            // Any value that is not an IEnumerable<ColorRecord> becomes null.
            ColorRecords = newValue as IEnumerable<ColorRecord>;
        }

        private static void SelectedColorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ColorPickerMenuItem) d).OnSelectedColorChanged((Color) e.OldValue, (Color) e.NewValue);
        }

        protected virtual void OnSelectedColorChanged(Color oldValue, Color newValue)
        {
            // Raised on each SelectedColor change, including changes pushed from the palette
            // through the two-way binding.
            this.RaiseEvent(new RoutedEventArgs(ColorPickerMenuItem.SelectedColorChangedEvent, this));
        }

        private void UpdateBindings(ColorPalette colorPalette)
        {
            if (colorPalette != null)
            {
                // Copied here because ColorRecords is read-only on both sides and cannot be bound;
                // later changes arrive through the listener.
                ColorRecords = colorPalette.ColorRecords;
                // Setting the binding replaces any local value, so the item first takes the
                // palette's value; after that, edits on either side flow to the other.
                BindingOperations.SetBinding(this, StartingColorProperty, new Binding
                {
                    Path = new PropertyPath(ColorPalette.StartingColorProperty),
                    Source = colorPalette,
                    Mode = BindingMode.TwoWay
                });

                BindingOperations.SetBinding(this, SelectedColorProperty, new Binding
                {
                    Path = new PropertyPath(ColorPalette.SelectedColorProperty),
                    Source = colorPalette,
                    Mode = BindingMode.TwoWay
                });

                BindingOperations.SetBinding(this, SelectedColorRecordProperty, new Binding
                {
                    Path = new PropertyPath(ColorPalette.SelectedColorRecordProperty),
                    Source = colorPalette,
                    Mode = BindingMode.TwoWay
                });

                BindingOperations.SetBinding(this, AlphaProperty, new Binding
                {
                    Path = new PropertyPath(ColorPalette.AlphaProperty),
                    Source = colorPalette,
                    Mode = BindingMode.TwoWay
                });

                BindingOperations.SetBinding(this, IsAlphaSliderVisibleProperty, new Binding
                {
                    Path = new PropertyPath(ColorPalette.IsAlphaSliderVisibleProperty),
                    Source = colorPalette,
                    Mode = BindingMode.TwoWay
                });
            }
            else
            {
                // Clearing through the key returns the copied records to the registered default.
                this.ClearValue(__colorRecordsPropertyKey);
                BindingOperations.ClearBinding(this, StartingColorProperty);
                BindingOperations.ClearBinding(this, SelectedColorProperty);
                BindingOperations.ClearBinding(this, SelectedColorRecordProperty);
                BindingOperations.ClearBinding(this, AlphaProperty);
                BindingOperations.ClearBinding(this, IsAlphaSliderVisibleProperty);

            }
        }

    }
}
