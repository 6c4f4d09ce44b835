// Stand-in for the maker's platform: the settings provider of its application settings classes.
// Values start from each property's default and are kept in memory.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;

namespace Britevex.Core
{
	public class ZentemexSettingsProvider : SettingsProvider
	{
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		public override string ApplicationName { get; set; }

		// ApplicationSettingsBase initializes its provider with no name.
		public override void Initialize(string name, NameValueCollection config)
		{
			base.Initialize(string.IsNullOrEmpty(name) ? GetType().Name : name, config);
		}

		public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
		{
			var result = new SettingsPropertyValueCollection();
			foreach (SettingsProperty property in collection)
			{
				var value = new SettingsPropertyValue(property);
				object stored;
				if (_values.TryGetValue(property.Name, out stored))
					value.PropertyValue = stored;
				value.IsDirty = false;
				result.Add(value);
			}
			return result;
		}

		public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
		{
			foreach (SettingsPropertyValue value in collection)
				_values[value.Name] = value.PropertyValue;
		}
	}
}
