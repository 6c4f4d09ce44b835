// Stand-in for the maker's platform: Oracle data layer (object lock, application module). No SQL engine
// (see OracleTransConn.cs): TryLock runs the statement "lock <type> <id>" and fails only when an answer
// matches it with a first value of 0; the lock is released, and the module left, on Dispose. Both are
// journaled.
using System;
using Britevex.Core;

namespace Britevex.Server.Database
{
	public class LockObject : IDisposable
	{
		private readonly OracleTransConn _connection;
		private readonly ZentemexObject _object;
		private bool _locked;

		public LockObject(OracleTransConn connection, ZentemexObject obj, bool wait)
		{
			_connection = connection;
			_object = obj;
		}

		public bool TryLock()
		{
			var row = Answer.FirstRow(_connection.Execute("lock " + _object));
			_locked = row == null || DbValue.To<decimal?>(row[0]) != 0;
			return _locked;
		}

		public void Dispose()
		{
			if (_locked)
				_connection.Journal.Add("unlock " + _object);
		}
	}

	public class UseSmModule : IDisposable
	{
		private readonly OracleTransConn _connection;
		private readonly int _moduleId;

		public UseSmModule(OracleTransConn connection, int moduleId)
		{
			_connection = connection;
			_moduleId = moduleId;
			connection.Journal.Add("enter module " + moduleId);
		}

		public void Dispose()
		{
			_connection.Journal.Add("leave module " + _moduleId);
		}
	}
}
