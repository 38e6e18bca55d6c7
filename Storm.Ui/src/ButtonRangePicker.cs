using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Office.Interop.Excel;
using Ellevo.Presentation;

namespace Storm.Ui
{
    /// <summary>
    /// A button that shows a cell address and, when pressed, lets the user pick the cell in Excel; the address names
    /// the cell's sheet.
    /// </summary>
    public class ButtonRangePicker : Button
    {
        private const string __noAddressText = "Select cell...";

        public static readonly DependencyProperty SelectedAddressProperty;

        static ButtonRangePicker()
        {
            new PropertyHelper<ButtonRangePicker>()
                .Register<string>(ref SelectedAddressProperty, nameof(SelectedAddress), null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedAddressChanged);
        }

        public ButtonRangePicker()
        {
            Content = __noAddressText;
        }

        public string SelectedAddress
        {
            get => (string)GetValue(SelectedAddressProperty);
            set => SetValue(SelectedAddressProperty, value);
        }

        private static void OnSelectedAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ButtonRangePicker)d).Content = string.IsNullOrEmpty(e.NewValue as string) ? __noAddressText : e.NewValue;
        }

        protected override void OnClick()
        {
            base.OnClick();

            if (StormUi.Instance.Application.InputBox("Please select the cell holding the date",
                    Type.Missing, SelectedAddress ?? Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, 8) is Range cell)
            {
                SelectedAddress = $"'{cell.Worksheet.Name}'!{cell.Address[true, true]}";
            }
        }
    }
}
