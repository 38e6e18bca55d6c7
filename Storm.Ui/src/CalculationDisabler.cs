using System;
using System.Diagnostics;
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    /// <summary>
    /// Switches Excel's calculation to manual and screen updating off while a table is written, and restores both when
    /// disposed. With <c>extraCaution</c> events are switched off too.
    /// </summary>
    internal sealed class CalculationDisabler : IDisposable
    {
        private readonly Application _application;
        private readonly string _caller;
        private readonly XlCalculation _calculation;
        private readonly bool _screenUpdating;
        private readonly bool _enableEvents;
        private readonly bool _extraCaution;

        public CalculationDisabler(Application application, bool extraCaution, string caller)
        {
            _application = application;
            _extraCaution = extraCaution;
            _caller = caller;
            _calculation = application.Calculation;
            _screenUpdating = application.ScreenUpdating;
            _enableEvents = application.EnableEvents;

            application.Calculation = XlCalculation.xlCalculationManual;
            application.ScreenUpdating = false;
            if (extraCaution)
                application.EnableEvents = false;
        }

        public void Dispose()
        {
            try
            {
                if (_extraCaution)
                    _application.EnableEvents = _enableEvents;
                _application.ScreenUpdating = _screenUpdating;
                _application.Calculation = _calculation;
            }
            catch (Exception ex)
            {
                Trace.TraceError("{0}: unable to restore calculation: {1}", _caller, ex);
            }
        }
    }
}
