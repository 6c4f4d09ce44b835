// Replaces the maker's platform: virtual packages (.SVP), the host's own package of post objects.
// Here an .SVP file is plain XML that a person can read and write:
//   <VirtualPackage Created="2024-05-01T10:00:00" DbaseVersion="1.0" Comment="...">
//     <Objects>
//       <Object Type="UI" Id="..." Action="Synchronize" ParamStr="" ParamInt="0">
//         <Content>(the object's DataSet, written with its schema)</Content>
//       </Object>
//     </Objects>
//     <FillData><Table Type="UI" Id="" Table="SMDOCUMENTS" Column="ID" /></FillData>
//   </VirtualPackage>
// One Object per registration; an object's content goes with its first registration that is not a
// Delete. Action is read ignoring case.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Britevex.Core;
using Britevex.Post.VirtualPackage.Objects;

namespace Britevex.Post.VirtualPackage
{
	public interface IVirtualPackageReader : IDisposable
	{
		// timeout and readOnly are accepted and not used: the file is read whole at once.
		void Open(string path, int timeout, bool readOnly);
		ICollection ObjectKeys { get; }
		ICollection Objects { get; }
	}

	public interface IVirtualPackageWriter : IDisposable
	{
		void Create(string path, DateTime created, string dbaseVersion);
		void RegisterFillData(SVPFillDataTotal fillData);
		void RegisterObject(ZentemexObject id, PostInfo info);
		void Close();
	}

	public class VirtualPackageData : IVirtualPackageReader, IVirtualPackageWriter
	{
		private readonly List<PostObjectInfo> _objects = new List<PostObjectInfo>();
		private readonly Dictionary<ZentemexObject, XElement> _contents = new Dictionary<ZentemexObject, XElement>();
		private readonly List<SVPFillDataTotal> _fillData = new List<SVPFillDataTotal>();
		private string _path;
		private DateTime _created;
		private string _dbaseVersion;

		public void Open(string path, int timeout, bool readOnly)
		{
			XElement root;
			using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { CheckCharacters = false }))
				root = XDocument.Load(reader).Root;
			foreach (XElement element in root.Element("Objects").Elements("Object"))
			{
				var id = new ZentemexObject((string)element.Attribute("Type"), (string)element.Attribute("Id"));
				_objects.Add(new PostObjectInfo(id, new PostInfo
				{
					Action = Enum.Parse<PostAction>((string)element.Attribute("Action"), true),
					ParamStr = (string)element.Attribute("ParamStr"),
					ParamInt = (int?)element.Attribute("ParamInt") ?? 0,
					Commentary = (string)root.Attribute("Comment")
				}));
				XElement content = element.Element("Content")?.Elements().FirstOrDefault();
				if (content != null)
					_contents.TryAdd(id, content);
			}
		}

		public ICollection ObjectKeys
		{
			get { return _objects.Select(o => o.Id).Distinct().Cast<object>().ToList(); }
		}

		public ICollection Objects
		{
			get { return _objects; }
		}

		public void Create(string path, DateTime created, string dbaseVersion)
		{
			_path = path;
			_created = created;
			_dbaseVersion = dbaseVersion;
		}

		public void RegisterFillData(SVPFillDataTotal fillData)
		{
			_fillData.Add(fillData);
		}

		// The caller reuses one PostInfo for every object, so it is copied.
		public void RegisterObject(ZentemexObject id, PostInfo info)
		{
			_objects.Add(new PostObjectInfo(id, new PostInfo { Action = info.Action, ParamStr = info.ParamStr, ParamInt = info.ParamInt, Commentary = info.Commentary }));
		}

		public void Close()
		{
			var written = new HashSet<ZentemexObject>();
			// Marks carry group separators (0x1D), which XML 1.0 text can't hold: they are written as
			// character references.
			using XmlWriter writer = XmlWriter.Create(_path, new XmlWriterSettings { CheckCharacters = false, Indent = true });
			new XElement("VirtualPackage",
				new XAttribute("Created", _created.ToString("s")),
				new XAttribute("DbaseVersion", _dbaseVersion ?? ""),
				new XAttribute("Comment", _objects.Count > 0 ? _objects[0].Info.Commentary ?? "" : ""),
				new XElement("Objects", _objects.Select(o => new XElement("Object",
					new XAttribute("Type", o.Id.ObjectType),
					new XAttribute("Id", o.Id.ObjectId),
					new XAttribute("Action", o.Info.Action),
					new XAttribute("ParamStr", o.Info.ParamStr ?? ""),
					new XAttribute("ParamInt", o.Info.ParamInt),
					o.Info.Action != PostAction.Delete && _contents.ContainsKey(o.Id) && written.Add(o.Id) ? new XElement("Content", _contents[o.Id]) : null))),
				new XElement("FillData", _fillData.Select(f => new XElement("Table",
					new XAttribute("Type", f.ObjectType),
					new XAttribute("Id", f.ObjectId),
					new XAttribute("Table", f.TableName),
					new XAttribute("Column", f.ColumnName)))))
				.Save(writer);
		}

		internal XElement GetContent(ZentemexObject id)
		{
			return _contents.TryGetValue(id, out XElement content) ? content : null;
		}

		// A later content of the same object replaces the earlier one.
		internal void SetContent(ZentemexObject id, DataSet content)
		{
			var document = new XDocument();
			using (var writer = document.CreateWriter())
				content.WriteXml(writer, XmlWriteMode.WriteSchema);
			_contents[id] = document.Root;
		}

		public void Dispose()
		{
			_objects.Clear();
			_contents.Clear();
			_fillData.Clear();
		}
	}
}

namespace Britevex.Post.VirtualPackage.Objects
{
	public class PostInfo
	{
		public PostAction Action { get; set; }
		public string ParamStr { get; set; }
		public int ParamInt { get; set; }
		public string Commentary { get; set; }
	}

	public class PostObjectInfo
	{
		internal PostObjectInfo(ZentemexObject id, PostInfo info)
		{
			Id = id;
			Info = info;
		}

		public ZentemexObject Id { get; }
		public PostInfo Info { get; }
	}

	public class SVPFillDataTotal
	{
		public SVPFillDataTotal(string objectType, string objectId, string tableName, string columnName)
		{
			ObjectType = objectType;
			ObjectId = objectId;
			TableName = tableName;
			ColumnName = columnName;
		}

		internal string ObjectType { get; }
		internal string ObjectId { get; }
		internal string TableName { get; }
		internal string ColumnName { get; }
	}
}
