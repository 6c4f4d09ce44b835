// Replaces the maker's platform: the formatter that reads post objects from a virtual package and
// writes them to one (the .SVP format is described in VirtualPackageData.cs).
using System;
using System.Data;
using System.Xml;
using System.Xml.Linq;
using Britevex.Post;
using Britevex.Post.VirtualPackage;

namespace Britevex.Core.Util
{
	public class PostObjectV30Formatter : IDisposable
	{
		private IVirtualPackageReader _reader;
		private IVirtualPackageWriter _writer;

		public IVirtualPackageReader VirtualPackageReader
		{
			set { _reader = value; }
		}

		public IVirtualPackageWriter VirtualPackageWriter
		{
			set { _writer = value; }
		}

		// The content is read into the tables of the object's scheme in this database (the schema
		// written in the package is not needed); an object the package holds no content for is empty.
		// options is accepted and not used.
		public PostObject Deserialize(PostObjectSchemeFactory factory, ZentemexObject id, object options)
		{
			var postObject = new PostObject(factory, id);
			XElement content = ((VirtualPackageData)_reader).GetContent(id);
			if (content != null)
				using (XmlReader reader = content.CreateReader())
					postObject.Content.ReadXml(reader, XmlReadMode.IgnoreSchema);
			return postObject;
		}

		public void Serialize(PostObject postObject)
		{
			((VirtualPackageData)_writer).SetContent(postObject.Id, postObject.Content);
		}

		public void Dispose()
		{
		}
	}
}
