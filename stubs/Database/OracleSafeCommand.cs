// Stand-in for the maker's platform: Oracle data layer (command). No SQL engine (see OracleTransConn.cs):
// a text command is answered with its :names replaced by its parameters' values as SQL literals; a stored
// routine is journaled and matched as "call <name>(<p1>=<v1>, ...)", and a ReturnValue parameter takes the
// first value of the matching answer (null without one). ExecuteNonQuery returns the number of rows of the
// matching answer, or 1 when none matches.
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Oracle.ManagedDataAccess.Client;

namespace Britevex.Server.Database
{
	public class OracleSafeCommand : IDisposable
	{
		private readonly string _text;
		private readonly OracleTransConn _connection;

		public OracleSafeCommand(string sql, OracleTransConn connection)
		{
			_text = sql;
			_connection = connection;
		}

		public CommandType CommandType { get; set; } = CommandType.Text;

		public OracleParameterCollection Parameters { get; } = new OracleCommand().Parameters;

		public OracleParameter CreateParameter()
		{
			return new OracleParameter();
		}

		public OracleSafeReader ExecuteSafeReader()
		{
			return new OracleSafeReader(Run());
		}

		public int ExecuteNonQuery()
		{
			return Answer.Affected(Run());
		}

		private Answer Run()
		{
			var parameters = Parameters.Cast<OracleParameter>().ToList();
			if (CommandType != CommandType.StoredProcedure)
				return _connection.Execute(Regex.Replace(_text, @"(?<![\w:]):(\w+)", m =>
				{
					var parameter = parameters.FirstOrDefault(p => string.Equals(p.ParameterName.TrimStart(':'), m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
					return parameter == null ? m.Value : SqlText.Literal(parameter.Value);
				}));
			var answer = _connection.Execute("call " + _text + "(" + string.Join(", ", parameters
				.Where(p => p.Direction != ParameterDirection.ReturnValue)
				.Select(p => p.ParameterName + "=" + SqlText.Literal(p.Value))) + ")");
			var row = Answer.FirstRow(answer);
			foreach (var parameter in parameters.Where(p => p.Direction == ParameterDirection.ReturnValue))
				parameter.Value = row?[0];
			return answer;
		}

		public void Dispose()
		{
		}
	}
}
