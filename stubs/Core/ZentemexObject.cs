// Stand-in for the maker's platform: the identity of a post object (type and id).
using System;

namespace Britevex.Core
{
	/// <summary>
	/// Identity compared by type and id, with null parts read as empty strings.
	/// </summary>
	[Serializable]
	public struct ZentemexObject : IEquatable<ZentemexObject>
	{
		private readonly string _objectType;
		private readonly string _objectId;

		public ZentemexObject(string objectType, string objectId)
		{
			_objectType = objectType;
			_objectId = objectId;
		}

		public string ObjectType { get { return _objectType ?? ""; } }
		public string ObjectId { get { return _objectId ?? ""; } }

		public bool Equals(ZentemexObject other)
		{
			return ObjectType == other.ObjectType && ObjectId == other.ObjectId;
		}

		public override bool Equals(object obj)
		{
			return obj is ZentemexObject && Equals((ZentemexObject)obj);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(ObjectType, ObjectId);
		}

		public static bool operator ==(ZentemexObject a, ZentemexObject b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(ZentemexObject a, ZentemexObject b)
		{
			return !a.Equals(b);
		}

		public override string ToString()
		{
			return ObjectType + " " + ObjectId;
		}
	}
}
