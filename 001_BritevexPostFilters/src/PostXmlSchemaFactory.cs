using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server;

namespace Britevex.Post.Filters
{
    /// <summary>
    /// Формирователь описаний схем пакетов обмена
    /// </summary>
    public class PostXmlSchemaFactory : IPostXmlSchemaFactory
    {
        /// <summary>
        /// Cache keyed by schema name as given, so names differing only in case load and compile
        /// separately. Not synchronized; concurrent callers need outside locking.
        /// </summary>
        private Dictionary<string, PostXmlSchema> _compiledSchemas;
        private string _schemasDirectory;
        private ValidationEventHandler _validationHandler;

        /// <summary>
        /// Инициализирует экземпляр фабрики
        /// </summary>
        /// <param name="schemasDirectory">Путь к набору файлов схем</param>
        /// <param name="validationHandler">Обработчик ошибок компиляции схем</param>
        public PostXmlSchemaFactory(string schemasDirectory, ValidationEventHandler validationHandler = null)
        {
            if (String.IsNullOrEmpty(schemasDirectory))
            {
                throw new ArgumentNullException("schemasDirectory");
            }
            _schemasDirectory = schemasDirectory;
            _compiledSchemas = new Dictionary<string, PostXmlSchema>();
            // Without a handler, any schema error during read or compile throws through
            // ValidationCallback; warnings are ignored.
            _validationHandler = validationHandler ?? ValidationCallback;
        }

        #region IPostXmlSchemaFactory Members

        /// <summary>
        /// Возвращает экземпляр описания скомпилированной схемы пакета обмена по её имени
        /// </summary>
        /// <param name="schemaName">Имя схемы пакета (без расширения)</param>
        /// <returns>Экземпляр описания схемы пакета обмена</returns>
        public PostXmlSchema GetSchemaByName(string schemaName)
        {
            PostXmlSchema result;
            if (_compiledSchemas.TryGetValue(schemaName, out result))
            {
                return result;
            }
            result = LoadCompiledSchema(schemaName);
            // Reached only after loading succeeded, so a failed load leaves nothing cached and the
            // next call retries from disk.
            _compiledSchemas.Add(schemaName, result);
            return result;
        }
        /// <summary>
        /// Возвращает список имен всех загруженных схем
        /// </summary>
        /// <returns></returns>
        public ICollection<string> GetLoadedSchemaNames()
        {
            // Live key view of the cache: it grows as later lookups load further schemas.
            return _compiledSchemas.Keys;
        }

        #endregion

        #region Internal

        /// <summary>
        /// Возвращает экземпляр описания схемы
        /// </summary>
        /// <param name="schemaName">Имя схемы пакета (без расширения)</param>
        /// <returns>Экземпляр описания схемы пакета обмена</returns>
        private PostXmlSchema LoadCompiledSchema(string schemaName)
        {
            // The extension is replaced, not appended, so a name already ending in another
            // extension loses it. Example: "AB" becomes "AB.XSD" in the schema directory.
            string schemaPath = Path.Combine(_schemasDirectory, Path.ChangeExtension(schemaName, PostXmlSchema.SchemaExt));
            XmlSchema schema = ReadSchema(schemaPath);
            PostXmlSchema result = new PostXmlSchema(schemaName, schema);
            // The schema is compiled only to resolve element types and report errors;
            // PostXmlSchema later relies on ElementSchemaType, which is set only after
            // compilation.
            XmlSchemaSet tempSet = new XmlSchemaSet();
            tempSet.ValidationEventHandler += _validationHandler;
            try
            {
                // Add already reports preprocessing errors (e.g. an unresolved include), so the
                // handler is attached first.
                tempSet.Add(schema);
                tempSet.Compile();
            }
            finally
            {
                // Detached in finally so the set never keeps the handler if Add or Compile throws.
                tempSet.ValidationEventHandler -= _validationHandler;
            }

            return result;
        }

        /// <summary>
        /// Загружает схемы из XSD
        /// </summary>
        /// <param name="schemaPath"></param>
        /// <returns></returns>
        protected virtual XmlSchema ReadSchema(string schemaPath)
        {
            using (XmlTextReader textReader = new XmlTextReader(schemaPath))
            {
                // A null resolver keeps external DTDs and entities from being fetched while the
                // XSD is read.
                textReader.XmlResolver = null;
                return XmlSchema.Read(textReader, _validationHandler);
            }
        }

        /// <summary>
        /// Обработчик событий XmlSchemaSet
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ValidationCallback(object sender, ValidationEventArgs args)
        {
            switch (args.Severity)
            {
                case XmlSeverityType.Error:
                    // Any schema error aborts loading as a BaseException, keeping the inner
                    // exception.
                    throw new BaseException(args.Message, args.Exception);
                case XmlSeverityType.Warning:
                    break;
            }
        }

        #endregion
    }
}
