/*
 * Loads JSON post-package schemas from a directory by name and caches them, so each name is read
 * from disk once and every later call returns the same PostJsonSchema instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;

namespace Britevex.Post.Filters.Json
{
    /// <summary>
    /// Загружает JSON схемы пакетов обмена из каталога схем
    /// </summary>
    public class PostJsonSchemaFactory : IPostJsonSchemaFactory
    {
        private readonly string _schemasDirectory;
        // One instance per name; callers that change a schema work on its Clone().
        private readonly Dictionary<string, PostJsonSchema> _schemas = new Dictionary<string, PostJsonSchema>();

        public PostJsonSchemaFactory(string schemasDirectory)
        {
            // An empty directory string is rejected too, with the same exception type.
            if (String.IsNullOrEmpty(schemasDirectory))
                throw new ArgumentNullException("schemasDirectory");
            _schemasDirectory = schemasDirectory;
        }

        public PostJsonSchema GetSchemaByName(string schemaName)
        {
            PostJsonSchema result;
            // The cache uses the default comparer, so names that differ only in case are loaded
            // and cached separately.
            if (_schemas.TryGetValue(schemaName, out result))
                return result;
            string path = Path.Combine(_schemasDirectory, schemaName + PostJsonSchema.SchemaExt);
            // If the file is missing or is not a valid schema, the exception escapes before the
            // Add, so nothing is cached and the next call tries again.
            using (var reader = new StreamReader(path, Encoding.UTF8))
            using (var jsonReader = new JsonTextReader(reader))
                result = new PostJsonSchema(schemaName, JSchema.Load(jsonReader));
            _schemas.Add(schemaName, result);
            return result;
        }
    }
}
