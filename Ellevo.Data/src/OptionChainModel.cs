/*
 * Immutable code and description pair for an option chain model; ToString yields only the code.
 */
namespace Ellevo.Data
{
	public class OptionChainModel : IWithCode, IWithDescription
	{
		readonly string _code, _description;

		public OptionChainModel(string code, string description)
		{
			_code = code;
			_description = description;
		}

		public string Code
		{
			get { return _code; }
		}

		public string Description
		{
			get { return _description; }
		}

		public override string ToString()
		{
			return _code;
		}
	}
}
