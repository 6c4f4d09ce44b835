// The exchange server's part, and no more: it creates the UTD filter as the host does, opens the
// session on the database stand-in and carries out one command through the filter's interfaces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Britevex.Core;
using Britevex.Core.Curl;
using Britevex.Post.Connection;
using Britevex.Post.Filters.Utd;

namespace PostServerExample
{
	/// <summary>
	/// Runs one command of the UTD filter and reports the outcome as an exit code: 0 on success, 1
	/// for usage, 2 when the command throws, and 3 when decoding, encoding or sending fails. Main
	/// parses the options and then moves into the answers file's folder. Registration and sending
	/// return from there. Every other command gets a filter whose session is opened first; Run then
	/// dispatches the command through the filter's interfaces, and the journal lines it added are
	/// printed.
	/// </summary>
	class Program
	{
		/// <summary>
		/// Printed, with exit code 1, when no command is given or Run does not know the command.
		/// </summary>
		const string Usage = @"Использование: PostServerExample [--db <answers.json>] [--common <папка>] [--errors <n>] <команда> [аргументы]
  register | unregister                      регистрация фильтра, как при установке
  packages <место>                           входящие физические пакеты
  virtual <место>                            входящие виртуальные пакеты
  objects <место> <файл>                     объекты физического пакета
  decode <место> <файл>                      копирует файл во входную папку места и декодирует его
  name <место> <виртуальный пакет>           имя физического пакета
  encode <место> <файл .SVP>                 кодирует виртуальный пакет
  remove-in | remove-out <место> <имя>...    удаляет файлы входной/выходной папки
  clear-in | clear-out <место>               очищает входную/выходную папку
  send <файл> <тип> [xml|json] [multipart/form-data|text/plain] [url]   отправка на сервер ЭДО";

		class SessionParams : ISmPostSessionParams
		{
			public readonly Dictionary<PostSessionParameter, object> Values = new Dictionary<PostSessionParameter, object>();

			public object GetValue(int parameter)
			{
				object value;
				return Values.TryGetValue((PostSessionParameter)parameter, out value) ? value : null;
			}
		}

		/// <summary>
		/// Reply passed to decoding and encoding; it only prints each error to the console.
		/// </summary>
		class PostReply : IPostReplyClient
		{
			public void AddError(Exception exception)
			{
				Console.WriteLine("Ошибка: " + exception.Message);
			}

			public void AddError(ZentemexObject id, Exception exception)
			{
				Console.WriteLine("Ошибка ({0}): {1}", id, exception.Message);
			}
		}

		static int Main(string[] args)
		{
			// ФНС files are in windows-1251, which the host's runtime provides.
			System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
			// Four levels up from the build output folder, else example/data under the current
			// folder.
			string dataDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../data"));
			if (!Directory.Exists(dataDir))
				dataDir = Path.GetFullPath(Path.Combine("example", "data"));
			string db = Path.Combine(dataDir, "answers.json");
			string common = null;
			int errors = 10;
			var rest = new List<string>();
			// Options may stand anywhere, and each takes the next argument as its value; the
			// remaining arguments keep their order, with the command first.
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--db")
					db = Path.GetFullPath(args[++i]);
				else if (args[i] == "--common")
					common = Path.GetFullPath(args[++i]);
				else if (args[i] == "--errors")
					errors = int.Parse(args[++i]);
				else
					rest.Add(args[i]);
			}
			if (rest.Count == 0)
			{
				Console.WriteLine(Usage);
				return 1;
			}
			string command = rest[0];
			// Files named on the command line are taken from the caller's folder; the locations'
			// folders in the answers file are relative to the answers file's folder.
			for (int i = 1; i < rest.Count; i++)
				if (File.Exists(rest[i]))
					rest[i] = Path.GetFullPath(rest[i]);
			// Must follow the loop above: named files are already absolute against the caller's
			// folder, while relative paths such as work/common and work/<location> now resolve
			// beside the answers file.
			Directory.SetCurrentDirectory(Path.GetDirectoryName(db));
			try
			{
				switch (command)
				{
					// Registration and sending need no filter or database session, so they return
					// before one is created.
					case "register":
					case "unregister":
						return Register(command == "register");
					case "send":
						return Send(rest);
				}
				using (var filter = new UtdFilter())
				{
					var session = new SessionParams();
					session.Values[PostSessionParameter.CommonData] = common ?? Path.GetFullPath("work/common");
					session.Values[PostSessionParameter.LoadingOfficeId] = errors;
					((IPostFilterServer)filter).CreateDbaseConnection(db, "post", "post", Environment.ProcessId, session);
					// Taken after the session is opened, so only entries made by the command
					// itself are printed.
					int journalStart = filter.Connection.Journal.Count;
					int result = Run(filter, command, rest);
					Console.WriteLine("Журнал:");
					foreach (string line in filter.Connection.Journal.Skip(journalStart))
						Console.WriteLine("  " + line);
					return result;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Ошибка: " + ex.Message);
				return 2;
			}
		}

		static int Run(UtdFilter filter, string command, List<string> args)
		{
			var host = (IPostFilter)filter;
			var server = (IPostFilterServer)filter;
			var controller = (IPostFilterController)filter;
			// The first argument after the command, or 0 when there is none; a non-number throws
			// and Main returns 2.
			int location = args.Count > 1 ? int.Parse(args[1]) : 0;
			// The host keeps the locations' folders; here they live under example/data/work.
			Directory.CreateDirectory(Path.Combine("work", location.ToString(), "in"));
			Directory.CreateDirectory(Path.Combine("work", location.ToString(), "out"));
			string[] names;
			int count;
			switch (command)
			{
				case "packages":
					host.GetPackagesNames(location, out names, out count);
					Print(names);
					return 0;
				case "virtual":
					host.GetVirtualPackagesNames(location, out names, out count);
					Print(names);
					return 0;
				case "objects":
					GetPostObjectsResult objectsResult;
					var objects = controller.GetPostObjectsInfo(location, args[2], out objectsResult);
					Console.WriteLine("Результат: " + objectsResult);
					if (objects != null)
						foreach (PostObjectRecord record in objects)
							Console.WriteLine("  {0} {1} {2}", record.ObjectType, record.ObjectId, record.Description);
					return 0;
				case "decode":
					// The file is copied, overwriting any earlier copy, into the location's input
					// folder under its own name; for example, decode 3 /tmp/a.xml decodes
					// work/3/in/a.xml.
					string input = Path.GetFullPath(Path.Combine("work", location.ToString(), "in", Path.GetFileName(args[2])));
					File.Copy(args[2], input, true);
					string output;
					bool decoded = server.DecodePackage(location, input, out output, new PostReply());
					Console.WriteLine("Результат: {0}", decoded);
					if (decoded)
						Console.WriteLine("Виртуальный пакет: " + output);
					return decoded ? 0 : 3;
				case "name":
					Console.WriteLine(server.MakePhysicalPackageFileName(0, 0, args[2], location));
					return 0;
				case "encode":
					// The output name comes from the file name alone, and its folder is created so
					// that the package can be written there.
					string outputPackage = server.MakePhysicalPackageFileName(0, 0, Path.GetFileName(args[2]), location);
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPackage)));
					bool usePostReply;
					server.EncodePackage(0, location, args[2], outputPackage, new PostReply(), out usePostReply, out names);
					Console.WriteLine("Ошибки для ответного пакета: {0}", usePostReply);
					// When the filter returns no names, the package file is listed if it exists,
					// and otherwise nothing is listed.
					Print(names ?? (File.Exists(outputPackage) ? new[] { outputPackage } : new string[0]));
					return usePostReply ? 3 : 0;
				case "remove-in":
					// Every argument after the location is a file name, and their count is passed
					// alongside; for example, remove-in 1 a b passes two names.
					controller.RemoveInputFiles(location, args.Skip(2).ToArray(), args.Count - 2);
					return 0;
				case "remove-out":
					controller.RemoveOutputFiles(location, args.Skip(2).ToArray(), args.Count - 2);
					return 0;
				case "clear-in":
					controller.ClearInputFiles(location);
					return 0;
				case "clear-out":
					controller.ClearOutputFiles(location);
					return 0;
			}
			Console.WriteLine(Usage);
			return 1;
		}

		static void Print(string[] names)
		{
			Console.WriteLine("Файлов: " + names.Length);
			foreach (string name in names)
				Console.WriteLine("  " + name);
		}

		// As the installer does: every [ComRegisterFunction] (or [ComUnregisterFunction]) of the
		// assembly is called once for each of its types.
		static int Register(bool register)
		{
			Type attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
			Assembly assembly = typeof(UtdFilter).Assembly;
			// Each marked static method of any type is called once per type of the assembly, given
			// that type: 2 marked methods and 30 types make 60 calls.
			foreach (Type type in assembly.GetTypes())
				foreach (Type owner in assembly.GetTypes())
					foreach (MethodInfo method in owner.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
						if (method.IsDefined(attribute, false))
							method.Invoke(null, new object[] { type });
			// Shows the settings file afterwards; if it does not exist, reading throws and Main
			// returns 2.
			Console.WriteLine(File.ReadAllText(PersistApp.FileName));
			return 0;
		}

		static int Send(List<string> args)
		{
			// args[1] is the file and args[2] its type; any format other than json sends XML, and
			// a missing content type gives null.
			string format = args.Count > 3 ? args[3] : "xml";
			string contentType = args.Count > 4 ? args[4] : null;
			// A sixth argument is the URL to post to; without it, a local EDO server is started
			// and its URL is used, and the server is disposed in finally even when posting throws.
			EdoServer edo = args.Count > 5 ? null : EdoServer.Start();
			try
			{
				var transfer = new UtdTransfer(args.Count > 5 ? args[5] : edo.Url, contentType);
				string answer = format == "json" ? transfer.PostUtdJsonPackage(args[1], args[2]) : transfer.PostUtdXmlPackage(args[1], args[2]);
				Console.WriteLine("Ответ: " + answer);
				UtdResponseRecord response = UtdResponseDecoder.DecodeResponse(answer);
				Console.WriteLine("Успешно: {0}; {1}", response.ResultSuccess, response.Description);
				return response.ResultSuccess ? 0 : 3;
			}
			finally
			{
				if (edo != null)
					edo.Dispose();
			}
		}
	}
}
