using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Britevex.Core;
using Britevex.Post.Connection;
using Britevex.Post.Filters.Utd;
using Britevex.Server.Database;

namespace BritevexPostFilters.Tests
{
    // The host's side for the tests: database stand-ins with their answers, session parameters and
    // the reply client, and a UtdFilter joined to them as the exchange server joins it.
    public class TestHost : IDisposable, ISmPostSessionParams, IPostReplyClient
    {
        public static readonly string Root = FindRoot();
        public static readonly string Samples = Path.Combine(Root, "example", "data", "samples");
        public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        public readonly List<string> Errors = new List<string>();
        public int MaxErrors = 10;
        public UtdFilter Filter;

        static TestHost()
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        private static string FindRoot([CallerFilePath] string path = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "..", ".."));
        }

        // An answer of the database stand-in: columns are given as "A,B".
        public static JObject Answer(string match, string columns, params object[][] rows)
        {
            return JObject.FromObject(new { match, columns = columns.Split(','), rows });
        }

        // A connection answered by the given answers only.
        public static OracleTransConn Connection(params JObject[] answers)
        {
            return new OracleTransConn(WriteAnswers(answers));
        }

        // A database answered by the given answers, whose post-object scheme of UI is the given DataSet.
        public static OracleDb Database(DataSet uiScheme, params JObject[] answers)
        {
            string file = WriteAnswers(answers);
            uiScheme.WriteXmlSchema(Path.Combine(Path.GetDirectoryName(file), "UI.xsd"));
            return new OracleDb("Data Source=" + file);
        }

        private static string WriteAnswers(JObject[] answers)
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "answers.json");
            File.WriteAllText(file, new JArray(answers).ToString());
            return file;
        }

        // The example's data in a folder of its own: the given answers come before the example's,
        // and the locations' folders are moved into that folder.
        public TestHost(params JObject[] answers)
        {
            string data = Path.Combine(Root, "example", "data");
            foreach (string scheme in Directory.GetFiles(data, "*.xsd"))
                File.Copy(scheme, Path.Combine(Dir, Path.GetFileName(scheme)));
            string text = File.ReadAllText(Path.Combine(data, "answers.json"))
                .Replace("\"work/", "\"" + Dir + "/work/")
                .Replace("\"../../002_BritevexPostFiltersUtd/Schemas", "\"" + Path.Combine(Root, "002_BritevexPostFiltersUtd", "Schemas"));
            var all = new JArray(answers);
            foreach (JToken answer in JArray.Parse(text))
                all.Add(answer);
            File.WriteAllText(AnswersFile, all.ToString());
            for (int location = 1; location <= 3; location++)
            {
                Directory.CreateDirectory(In(location));
                Directory.CreateDirectory(Out(location));
            }
        }

        public string AnswersFile { get { return Path.Combine(Dir, "answers.json"); } }
        public string In(int location) { return Path.Combine(Dir, "work", location.ToString(), "in"); }
        public string Out(int location) { return Path.Combine(Dir, "work", location.ToString(), "out"); }
        public List<string> Journal { get { return Filter.Connection.Journal; } }

        // Creates the filter and opens its session with CreateDbaseConnection.
        public UtdFilter Open()
        {
            Filter = new UtdFilter();
            ((IPostFilterServer)Filter).CreateDbaseConnection(AnswersFile, "post", "post", 1, this);
            return Filter;
        }

        // Copies a sample package into a location's input folder.
        public string Put(int location, string sample)
        {
            string path = Path.Combine(In(location), Path.GetFileName(sample));
            File.Copy(Path.Combine(Samples, sample), path, true);
            return path;
        }

        public object GetValue(int parameter)
        {
            return (PostSessionParameter)parameter == PostSessionParameter.CommonData ? (object)Path.Combine(Dir, "common") : MaxErrors;
        }

        public void AddError(Exception exception)
        {
            Errors.Add(exception.Message);
        }

        public void AddError(ZentemexObject id, Exception exception)
        {
            Errors.Add(exception.Message);
        }

        public void Dispose()
        {
            if (Filter != null)
                Filter.Dispose();
        }
    }
}
