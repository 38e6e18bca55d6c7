using Ellevo.Windows.Controls.Data.Telemetry;

namespace Storm.DataSource
{
	public partial class DataSourceManager
	{
		/// <summary>
		/// The telemetry log of the session; the add-in sets it at start.
		/// </summary>
		public Logger TelemetryLogger { get; set; }
	}
}
