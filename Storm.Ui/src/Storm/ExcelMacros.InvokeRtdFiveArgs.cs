using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Linq.Expressions;
using System.Collections.Concurrent;

namespace Storm
{
	public partial class ExcelMacros:Extensibility.IDTExtensibility2
	{
		private object InvokeRtd(string server, object arg0, object arg1, object arg2, object arg3, object arg4, object[] parameters)
		{
			// Slots 0 to 4 go as arg0 to arg4, so extra parameters start at index 5.
			var i = 5;
			try
			{
				arg0 = Resolve(arg0);
				arg1 = Resolve(arg1);
				arg2 = Resolve(arg2);
				arg3 = Resolve(arg3);
				arg4 = Resolve(arg4);

				// Only arg4 is converted to its string form; a null arg4 stays null.
				if (arg4 != null)
					arg4 = arg4.ToString();

				if (parameters != null)
				{
					// More parameters than _rtdArg can hold throw, and the outer catch traces that
					// and returns null.
					foreach (var resolved in parameters)
						_rtdArg[i++] = Resolve(resolved);
				}
				// _rtdArg is a shared field, so later slots are reset to Type.Missing; two
				// parameters fill 5 and 6, leaving 7 onward Missing.
				while (i < _rtdArg.Length)
					_rtdArg[i++] = Type.Missing;

				try
				{
					return _worksheetFunction.RTD(__rtdSrvName, server, arg0, arg1, arg2, arg3, arg4, _rtdArg[5], _rtdArg[6], _rtdArg[7], _rtdArg[8], _rtdArg[9], _rtdArg[10], _rtdArg[11], _rtdArg[12],
						_rtdArg[13], _rtdArg[14], _rtdArg[15], _rtdArg[16], _rtdArg[17], _rtdArg[18], _rtdArg[19], _rtdArg[20], _rtdArg[21], _rtdArg[22], _rtdArg[23], _rtdArg[24], _rtdArg[25], _rtdArg[26],
						_rtdArg[27]);
				}
				catch
				{
					try
					{
						// WorksheetFunction is fetched again from the application before one
						// retry, which passes null as the server.
						_worksheetFunction = __application.WorksheetFunction;
						return _worksheetFunction.RTD(__rtdSrvName, null, arg0, arg1, arg2, arg3, arg4, _rtdArg[5], _rtdArg[6], _rtdArg[7], _rtdArg[8], _rtdArg[9], _rtdArg[10], _rtdArg[11], _rtdArg[12],
							_rtdArg[13], _rtdArg[14], _rtdArg[15], _rtdArg[16], _rtdArg[17], _rtdArg[18], _rtdArg[19], _rtdArg[20], _rtdArg[21], _rtdArg[22], _rtdArg[23], _rtdArg[24], _rtdArg[25], _rtdArg[26],
							_rtdArg[27]);
					}
					catch (Exception ex)
					{
						// A second failure is traced and yields null instead of throwing.
						TraceWorksheetRTDException(ex, i);
						return null;
					}
				}
			}
			catch (Exception ex)
			{
				TraceWorksheetRTDException(ex, i);
				return null;
			}
		}
	}
}
