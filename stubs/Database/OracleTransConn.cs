// Stand-in for the maker's platform: Oracle data layer (connection). There is no SQL engine (see DESIGN.md):
// the connection's Data Source is the path of a JSON answers file,
//   [ { "match": "<fragment>", "columns": ["A", "B"], "rows": [[1, "x"], [2, null]] }, ... ]
// A statement is answered by the first answer whose fragment it contains, ignoring case, after runs of
// whitespace are collapsed to one space in both; no match answers no rows. Every statement executed is
// appended to Journal (whitespace collapsed), in order. No file, no answers.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Britevex.Server.Database
{
	public interface IOracleDatabase : IDisposable
	{
		OracleTransConn Connection { get; }
	}

	public class OracleDb : IOracleDatabase
	{
		public OracleDb(string connectionString)
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			Connection = new OracleTransConn(builder.TryGetValue("Data Source", out object source) ? (string)source : null);
		}

		public OracleTransConn Connection { get; }

		public void Dispose()
		{
		}
	}

	// The host's connection is shared, and stays open when the wrapper is disposed.
	public class OracleDbWrapper : IOracleDatabase
	{
		private readonly IOracleDatabase _host;

		public OracleDbWrapper(IOracleDatabase hostConnection)
		{
			_host = hostConnection;
		}

		public OracleTransConn Connection => _host.Connection;

		public void Dispose()
		{
		}
	}

	public class ConnectionParams
	{
		private readonly string _database, _user, _password;

		public ConnectionParams()
		{
		}

		public ConnectionParams(string database, string user, string password)
		{
			_database = database;
			_user = user;
			_password = password;
		}

		public override string ToString()
		{
			var builder = new DbConnectionStringBuilder();
			builder["Data Source"] = _database ?? "";
			builder["User Id"] = _user ?? "";
			builder["Password"] = _password ?? "";
			return builder.ConnectionString;
		}
	}

	public class OracleTransConn
	{
		private readonly List<Answer> _answers = new List<Answer>();

		public OracleTransConn(string answersFile)
		{
			if (string.IsNullOrEmpty(answersFile))
				return;
			AnswersFile = Path.GetFullPath(answersFile);
			if (!File.Exists(AnswersFile))
				return;
			using (var reader = new JsonTextReader(File.OpenText(AnswersFile)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
				foreach (JObject answer in JArray.Load(reader))
					_answers.Add(new Answer
					{
						Match = Collapse((string)answer["match"] ?? ""),
						Columns = answer["columns"]?.ToObject<string[]>() ?? new string[0],
						Rows = (answer["rows"] ?? new JArray()).Select(row => row.Select(v => v.Type == JTokenType.Null ? DBNull.Value : ((JValue)v).Value).ToArray()).ToList()
					});
		}

		public string AnswersFile { get; }

		public List<string> Journal { get; } = new List<string>();

		public OracleSafeCommand CreateCommand(string sql)
		{
			return new OracleSafeCommand(sql, this);
		}

		internal Answer Execute(string statement)
		{
			statement = Collapse(statement);
			Journal.Add(statement);
			return _answers.FirstOrDefault(a => statement.IndexOf(a.Match, StringComparison.OrdinalIgnoreCase) >= 0);
		}

		private static string Collapse(string text)
		{
			return Regex.Replace(text.Trim(), @"\s+", " ");
		}
	}

	internal sealed class Answer
	{
		public string Match;
		public string[] Columns;
		public List<object[]> Rows;

		public static object[] FirstRow(Answer answer)
		{
			return answer == null || answer.Rows.Count == 0 ? null : answer.Rows[0];
		}

		// A statement no answer matches is taken to have changed one row.
		public static int Affected(Answer answer)
		{
			return answer == null ? 1 : answer.Rows.Count;
		}
	}
}
