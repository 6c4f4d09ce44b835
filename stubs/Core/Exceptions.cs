// Stand-in for the maker's platform: its exception classes. A message given with arguments is
// a format string.
using System;

namespace Britevex.Core
{
	public class BaseException : Exception
	{
		public BaseException(string format, params object[] args)
			: base(Format(format, args))
		{
		}

		public BaseException(string message, Exception inner)
			: base(message, inner)
		{
		}

		public BaseException(Exception inner, string format, params object[] args)
			: base(Format(format, args), inner)
		{
		}

		private static string Format(string format, object[] args)
		{
			return args == null || args.Length == 0 ? format : string.Format(format, args);
		}
	}

	/// <summary>
	/// An error already reported to the user: it is only logged (when it has a message).
	/// </summary>
	public class HiddenException : BaseException
	{
		public HiddenException()
			: base(string.Empty)
		{
		}
	}

	public class InternalException : BaseException
	{
		public InternalException()
			: base("Внутренняя ошибка")
		{
		}

		public InternalException(string message)
			: base(message)
		{
		}

		public InternalException(string message, Exception inner)
			: base(message, inner)
		{
		}

		public InternalException(Exception inner, string format, params object[] args)
			: base(inner, format, args)
		{
		}
	}

	public class UserException : BaseException
	{
		public UserException(string format, params object[] args)
			: base(format, args)
		{
		}
	}
}
