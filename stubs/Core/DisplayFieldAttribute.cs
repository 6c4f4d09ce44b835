// Stand-in for the maker's platform: names the column a record field is shown as.
using System;

namespace Britevex.Core
{
	[AttributeUsage(AttributeTargets.Field)]
	public class DisplayFieldAttribute : Attribute
	{
		public DisplayFieldAttribute(string fieldName)
		{
			FieldName = fieldName;
		}

		public string FieldName { get; private set; }
	}
}
