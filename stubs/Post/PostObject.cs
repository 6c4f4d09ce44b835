// Stand-in for the maker's platform: post objects and their schemes. A scheme (the tables and typed
// columns of one object type) belongs to the host's database; the database stand-in keeps it as a
// DataSet schema file <TYPE>.xsd beside its answers file (see DESIGN.md).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Britevex.Core;
using Britevex.Server.Database;

namespace Britevex.Post
{
	public enum PostAction
	{
		Synchronize,
		Append,
		Delete,
		Move
	}

	public class PostObjectScheme
	{
		internal PostObjectScheme(ZentemexObject key, DataSet schema)
		{
			Key = key;
			Schema = schema;
		}

		// The type; for RF and IO objects, whose scheme is per object, the id as well.
		public ZentemexObject Key { get; }

		internal DataSet Schema { get; }
	}

	public class PostObjectSchemeFactory : IDisposable
	{
		private readonly IOracleDatabase _database;
		private readonly Dictionary<ZentemexObject, PostObjectScheme> _schemes = new Dictionary<ZentemexObject, PostObjectScheme>();
		private string _dbaseVersion;

		public PostObjectSchemeFactory(IOracleDatabase database)
		{
			_database = database;
		}

		public object DbaseVersion
		{
			get { return _dbaseVersion ??= OracleRunner.ExecuteScalar<string>("select Version from Zentemex.SMDbVersion", _database.Connection) ?? "0"; }
		}

		internal PostObjectScheme GetScheme(ZentemexObject id)
		{
			var key = new ZentemexObject(id.ObjectType, id.ObjectType == "RF" || id.ObjectType == "IO" ? id.ObjectId : "");
			if (!_schemes.TryGetValue(key, out PostObjectScheme scheme))
			{
				string answers = _database.Connection.AnswersFile;
				string file = answers == null ? null : Path.Combine(Path.GetDirectoryName(answers), key.ObjectType + key.ObjectId + ".xsd");
				if (file == null || !File.Exists(file))
					throw new BaseException(string.Format("Схема почтового объекта «{0}» не найдена в базе данных", key.ObjectType + key.ObjectId));
				var schema = new DataSet();
				schema.ReadXmlSchema(file);
				_schemes.Add(key, scheme = new PostObjectScheme(key, schema));
			}
			return scheme;
		}

		public void Dispose()
		{
			foreach (PostObjectScheme scheme in _schemes.Values)
				scheme.Schema.Dispose();
			_schemes.Clear();
		}
	}

	public class PostObject : IDisposable
	{
		public PostObject(PostObjectSchemeFactory factory, ZentemexObject id)
		{
			Id = id;
			Scheme = factory.GetScheme(id);
			Content = Scheme.Schema.Clone();
		}

		public ZentemexObject Id { get; }

		public PostObjectScheme Scheme { get; }

		public DataSet Content { get; }

		public void Dispose()
		{
			Content.Dispose();
		}
	}
}
