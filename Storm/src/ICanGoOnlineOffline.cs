/*
 * Declares a two-method contract for switching an object online or offline.
 */
using System.Linq.Expressions;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace Storm 
{
	public interface ICanGoOnlineOffline
	{
		void GoOnline();
		void GoOffline();
	}
}
