// Stand-in for the maker's platform: Oracle data layer (statement runner, transaction). No SQL engine
// (see OracleTransConn.cs): a scalar is the first value of the first row of the matching answer (no row:
// null or the default value), a record is the first row (no row: null). A transaction only journals
// "commit" or "rollback" (the latter also when disposed uncommitted); statements run on its connection
// meanwhile are journaled as usual.
using System;

namespace Britevex.Server.Database
{
	public static class OracleRunner
	{
		public static int ExecuteNonQuery(OracleSafeCommand command)
		{
			return command.ExecuteNonQuery();
		}

		public static int ExecuteNonQuery(string sql, OracleTransConn connection)
		{
			return Answer.Affected(connection.Execute(sql));
		}

		public static int ExecuteNonQuery(string sql, OracleSafeTransaction transaction)
		{
			return ExecuteNonQuery(sql, transaction.Connection);
		}

		public static T ExecuteScalar<T>(string sql, OracleTransConn connection)
		{
			var row = Answer.FirstRow(connection.Execute(sql));
			return DbValue.To<T>(row?[0]);
		}

		public static T ExecuteScalar<T>(string sql, OracleSafeTransaction transaction)
		{
			return ExecuteScalar<T>(sql, transaction.Connection);
		}

		public static OracleSafeReader ExecuteSafeReader(string sql, OracleTransConn connection)
		{
			return new OracleSafeReader(connection.Execute(sql));
		}

		public static Tuple<T1, T2> ExecuteRecord<T1, T2>(string sql, OracleTransConn connection)
		{
			var r = Answer.FirstRow(connection.Execute(sql));
			return r == null ? null : Tuple.Create(DbValue.To<T1>(r[0]), DbValue.To<T2>(r[1]));
		}

		public static Tuple<T1, T2, T3> ExecuteRecord<T1, T2, T3>(string sql, OracleTransConn connection)
		{
			var r = Answer.FirstRow(connection.Execute(sql));
			return r == null ? null : Tuple.Create(DbValue.To<T1>(r[0]), DbValue.To<T2>(r[1]), DbValue.To<T3>(r[2]));
		}

		public static Tuple<T1, T2, T3, T4> ExecuteRecord<T1, T2, T3, T4>(string sql, OracleTransConn connection)
		{
			var r = Answer.FirstRow(connection.Execute(sql));
			return r == null ? null : Tuple.Create(DbValue.To<T1>(r[0]), DbValue.To<T2>(r[1]), DbValue.To<T3>(r[2]), DbValue.To<T4>(r[3]));
		}
	}

	public class OracleSafeTransaction : IDisposable
	{
		private bool _ended;

		public OracleSafeTransaction(OracleTransConn connection)
		{
			Connection = connection;
		}

		internal OracleTransConn Connection { get; }

		public void Commit()
		{
			End("commit");
		}

		public void Rollback()
		{
			End("rollback");
		}

		public void Dispose()
		{
			if (!_ended)
				Rollback();
		}

		private void End(string statement)
		{
			Connection.Journal.Add(statement);
			_ended = true;
		}
	}
}
