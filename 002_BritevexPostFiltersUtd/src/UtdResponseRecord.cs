/*
 * Immutable outcome of a UTD exchange: a success flag and a description, with a null description
 * stored as an empty string.
 */
#region Using directives


#endregion


namespace Britevex.Post.Filters.Utd
{
	#region Class UtdResponseRecord

	public class UtdResponseRecord
	{
		private readonly bool _resultSuccess;
		private readonly string _description;

		public UtdResponseRecord(bool result, string description)
		{
			_resultSuccess = result;
			_description = description ?? string.Empty;
		}

		public bool ResultSuccess
		{
			get { return _resultSuccess; }
		}

		public string Description
		{
			get { return _description; }
		}
	}

	#endregion
}
