/*
 * A WPF control that shows a summary of a SymbolSearchFilterData through its template. Setting
 * Filter runs OnFilterChanged, which turns each list into a short description such as "A, B and 3
 * more" and into a full tooltip list, stores them in internal dependency properties, and tells the
 * layout panel which blocks to show. OnApplyTemplate finds the named template parts and hands them
 * to SymbolSearchInfoLayoutPanel. It binds template Runs to those properties, then replays the
 * current Filter so that a filter set before the template existed is still shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
    public class SymbolSearchInfoDisplay : Control
    {
        /// <summary>
        /// Maps symbol type codes to display names; a code missing from this table is shown
        /// unchanged.
        /// </summary>
        static Dictionary<string, string> __types = new Dictionary<string, string> {
            {"S","Stock"},{"F","Future"},{"FO","Future Option"},{"ID","Index"},
            {"SP","Spot"},{"IS","ISO Data"},{"C","Continous Contract"},{"A","Alias"},
            {"FX","FOREX"},{"ST","Statistics"},{"ET","ETF"},{"SF","Spot Forward"},
        };

        /// <summary>
        /// Dictionary lookup throws ArgumentNullException for a null key, so a SymbolTypes sequence
        /// must not contain null.
        /// </summary>
        static string TypeNameFromCode(string code)
            => __types.TryGetValue(code, out var name) ? name : code;

        #region Dependency properties
        /// <summary>
        /// Assigned in the static constructor through PropertyHelper, which receives the field by
        /// ref; changes go to the static OnFilterChanged callback.
        /// </summary>
        public static DependencyProperty FilterProperty;

        public SymbolSearchFilterData Filter
        {
            get { return GetValue(FilterProperty) as SymbolSearchFilterData; }
            set { SetValue(FilterProperty, value); }
        }

        /// <summary>
        /// This and the other description and tooltip properties are written only by
        /// OnFilterChanged and read by template Runs, which bind to them by property name in
        /// OnApplyTemplate.
        /// </summary>
        static DependencyProperty SymbolTypesDescriptionProperty;

        internal string SymbolTypesDescription
        {
            get { return GetValue(SymbolTypesDescriptionProperty) as string; }
            set { SetValue(SymbolTypesDescriptionProperty, value); }
        }
        static DependencyProperty ExchangesDescriptionProperty;

        internal string ExchangesDescription
        {
            get { return GetValue(ExchangesDescriptionProperty) as string; }
            set { SetValue(ExchangesDescriptionProperty, value); }
        }

        static DependencyProperty DataProvidersDescriptionProperty;
        internal string DataProvidersDescription
        {
            get { return GetValue(DataProvidersDescriptionProperty) as string; }
            set { SetValue(DataProvidersDescriptionProperty, value); }
        }
        static DependencyProperty SymbolTypesTooltipTextProperty;

        internal string SymbolTypesTooltipText
        {
            get { return GetValue(SymbolTypesTooltipTextProperty) as string; }
            set { SetValue(SymbolTypesTooltipTextProperty, value); }
        }
        static DependencyProperty ExchangesTooltipTextProperty;

        internal string ExchangesTooltipText
        {
            get { return GetValue(ExchangesTooltipTextProperty) as string; }
            set { SetValue(ExchangesTooltipTextProperty, value); }
        }
        static DependencyProperty DataProvidersTooltipTextProperty;
        internal string DataProvidersTooltipText
        {
            get { return GetValue(DataProvidersTooltipTextProperty) as string; }
            set { SetValue(DataProvidersTooltipTextProperty, value); }
        }
        #endregion

        static SymbolSearchInfoDisplay()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SymbolSearchInfoDisplay),
                new FrameworkPropertyMetadata(typeof(SymbolSearchInfoDisplay)));

            // Only Filter gets a change callback; the six string properties are plain storage for
            // bindings.
            new PropertyHelper<SymbolSearchInfoDisplay>()
                .Register<SymbolSearchFilterData>(ref FilterProperty, nameof(Filter), FrameworkPropertyMetadataOptions.None, OnFilterChanged)
                .Register<string>(ref SymbolTypesDescriptionProperty, nameof(SymbolTypesDescription))
                .Register<string>(ref ExchangesDescriptionProperty, nameof(ExchangesDescription))
                .Register<string>(ref DataProvidersDescriptionProperty, nameof(DataProvidersDescription))
                .Register<string>(ref SymbolTypesTooltipTextProperty, nameof(SymbolTypesTooltipText))
                .Register<string>(ref ExchangesTooltipTextProperty, nameof(ExchangesTooltipText))
                .Register<string>(ref DataProvidersTooltipTextProperty, nameof(DataProvidersTooltipText));
        }

        static void OnFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SymbolSearchInfoDisplay)d).OnFilterChanged(e.NewValue as SymbolSearchFilterData);
        }

        /// <summary>
        /// The descriptions are set even when no template is applied. Panel visibility and tooltips
        /// need _panel, so they are skipped until OnApplyTemplate calls this again. A null filter
        /// makes every description and tooltip null and every show flag false.
        /// </summary>
        private void OnFilterChanged(SymbolSearchFilterData filter)
        {
            var exchanges = MakeDescription(filter?.Exchanges);
            var types = MakeDescription(filter?.SymbolTypes, TypeNameFromCode);
            // Materialized once because the names feed both the description and the tooltip.
            var providerNames = filter?.DataProviders?
                .Select(dpi => dpi.Name)
                .ToArray();
            var providers = MakeDescription(providerNames);
            var showExpired = filter?.ShowExpired;
            var showUnpermissioned = filter?.ShowUnpermissioned;

            ExchangesDescription = exchanges;
            SymbolTypesDescription = types;
            DataProvidersDescription = providers;

            if (_panel == null) return;

            _panel.ShowExchanges = !string.IsNullOrEmpty(exchanges);
            // Exchanges and providers use ", " as the tooltip separator, while types pass no
            // separator and get one name per line.
            ExchangesTooltipText = MakeList(filter?.Exchanges, null, ", ");
            _panel.ShowTypes = !string.IsNullOrEmpty(types);
            SymbolTypesTooltipText = MakeList(filter?.SymbolTypes, TypeNameFromCode);
            _panel.ShowDataProviders = !string.IsNullOrEmpty(providers);
            DataProvidersTooltipText = MakeList(providerNames, null, ", ");
            // A null filter gives a null flag, which counts as false.
            _panel.ShowPermissioned = showUnpermissioned ?? false;
            // The lifted ! keeps null as null, so a null filter gives false; otherwise the expired
            // block shows only when the filter hides expired symbols (ShowExpired false gives
            // true).
            _panel.ShowExpired = !showExpired ?? false;
        }
        #region Template
        /// <summary>
        /// Stays null until a template with PART_LayoutPanel is applied; OnFilterChanged checks it
        /// before touching the panel.
        /// </summary>
        SymbolSearchInfoLayoutPanel _panel;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            void alignLeft(FrameworkElement elem)
            {
                if (elem != null) elem.HorizontalAlignment = HorizontalAlignment.Left;
            }

            // Binds a named Run's Text one way to a property of this control; a part that is
            // missing or is not a Run is skipped.
            void bindRun(string runName, string propertyName)
            {
                if (GetTemplateChild(runName) is Run run)
                {
                    var binding = new Binding(propertyName)
                    {
                        Source = this,
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                        Mode = BindingMode.OneWay
                    };
                    run.SetBinding(Run.TextProperty, binding);
                }
            }

            HorizontalContentAlignment = HorizontalAlignment.Left;

            _panel = GetTemplateChild(@"PART_LayoutPanel") as SymbolSearchInfoLayoutPanel;

            // Without the layout panel, the Runs stay unbound and the current filter is not
            // replayed here.
            if (_panel == null) return;

            // Every part lookup may yield null when the template lacks that name or it has another
            // type; the panel receives whatever is found.
            _panel.TypesBlock = GetTemplateChild(@"PART_TypesBlock") as FrameworkElement;
            _panel.ExchangesBlock = GetTemplateChild(@"PART_ExchangesBlock") as FrameworkElement;
            _panel.DataProvidersBlock = GetTemplateChild(@"PART_DataProvidersBlock") as FrameworkElement;
            _panel.LeftSeparator = GetTemplateChild(@"PART_LeftSeparator") as FrameworkElement;
            _panel.MiddleSeparator = GetTemplateChild(@"PART_MiddleSeparator") as FrameworkElement;
            _panel.ExpiredBlock = GetTemplateChild(@"PART_ExpiredBlock") as FrameworkElement;
            _panel.PermissionedBlock = GetTemplateChild(@"PART_PermissionBlock") as FrameworkElement;
            _panel.RightSeparator = GetTemplateChild(@"PART_RightSeparator") as FrameworkElement;

            _panel.TypesShader = GetTemplateChild(@"PART_TypesShader") as FrameworkElement;
            _panel.ExchangesShader = GetTemplateChild(@"PART_ExchangesShader") as FrameworkElement;
            _panel.DataProvidersShader = GetTemplateChild(@"PART_DataProvidersShader") as FrameworkElement;

            _panel.TypesContainer = GetTemplateChild(@"PART_TypesContainer") as FrameworkElement;
            _panel.ExchangesContainer = GetTemplateChild(@"PART_ExchangesContainer") as FrameworkElement;
            _panel.DataProvidersContainer = GetTemplateChild(@"PART_DataProvidersContainer") as FrameworkElement;

            _panel.TypesTitle = GetTemplateChild(@"PART_TypesTitle") as Run;
            _panel.ExchangesTitle = GetTemplateChild(@"PART_ExchangesTitle") as Run;
            _panel.DataProvidersTitle = GetTemplateChild(@"PART_DataProvidersTitle") as Run;

            // alignLeft ignores null parts, so a missing block or container is skipped.
            alignLeft(_panel.TypesBlock);
            alignLeft(_panel.ExchangesBlock);
            alignLeft(_panel.DataProvidersBlock);
            alignLeft(_panel.TypesContainer);
            alignLeft(_panel.ExchangesContainer);
            alignLeft(_panel.DataProvidersContainer);

            var collapsedIcon = GetTemplateChild("PART_CollapsedIcon") as FrameworkElement;

            _panel.RightIcon = collapsedIcon;

            bindRun(@"PART_TypesText", @"SymbolTypesDescription");
            bindRun(@"PART_ExchangesText", @"ExchangesDescription");
            bindRun(@"PART_DataProvidersText", @"DataProvidersDescription");
            bindRun(@"PART_TypesToolTip", @"SymbolTypesTooltipText");
            bindRun(@"PART_ExchangesToolTip", @"ExchangesTooltipText");
            bindRun(@"PART_DataProvidersToolTip", @"DataProvidersTooltipText");

            // Replays the current filter now that _panel and the bindings exist, so flags and
            // tooltips missed earlier are filled in.
            OnFilterChanged(Filter);
        }

        /// <summary>
        /// Returns null for a null or empty sequence, the converted name for one item, and the
        /// first two converted names for more. For example, five exchanges give "A, B and 3 more",
        /// and two give "A, B". The converter is applied only to the names shown.
        /// </summary>
        string MakeDescription(IEnumerable<string> en, Func<string, string> nameConverter = null)
        {
            string convertName(string name) => nameConverter == null ? name : nameConverter(name);

            if (en == null) return null;

            // Copied to a list so the count and the first two items come from one enumeration.
            var l = en.ToList();

            switch (l.Count)
            {
                case 0: return null;
                case 1: return convertName(l[0]);
                default:
                    var r = $"{convertName(l[0])}, {convertName(l[1])}";
                    var reminder = l.Count - 2;
                    if (reminder > 0) r += $" and {reminder} more";
                    return r;
            }
        }

        /// <summary>
        /// Joins every item, converted when a converter is given. A null or empty separator puts
        /// each item on its own line. It returns null for a null or empty sequence, so callers see
        /// no tooltip text. Example: ["X","Y"] with ", " gives "X, Y".
        /// </summary>
        static string MakeList(IEnumerable<string> en, Func<string, string> nameConverter = null, string separator = null)
        {
            void append(StringBuilder sb, string name)
            {
                if (sb.Length > 0)
                {
                    if (string.IsNullOrEmpty(separator)) sb.AppendLine();
                    else sb.Append(separator);
                }

                sb.Append(nameConverter == null ? name : nameConverter(name));
            }

            // A null sequence gives a null enumerator; the using statement then skips Dispose, and
            // the method returns null.
            using (var i = en?.GetEnumerator())
            {
                if (i != null && i.MoveNext())
                {
                    StringBuilder sb = new StringBuilder();

                    // The first item is appended before the loop so the separator is placed only
                    // between items.
                    append(sb, i.Current);

                    while (i.MoveNext())
                    {
                        append(sb, i.Current);
                    }

                    return sb.ToString();
                }
            }

            return null;
        }
        #endregion Template
    }
}
