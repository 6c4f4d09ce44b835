using System;
using Britevex.Core;
using Britevex.Post.Connection;
using System.IO;
using Britevex.Objects;

namespace Britevex.Post.Filters
{
    /// <summary>
    /// Класс помощника для выполнения фильтров загрузки-выгрузки
    /// </summary>
    public class FilterLogHelper : IFilterLog
    {
        private FilterBase _filter;
        private int _errorCount;
        private int _maxErrorCount;
        private string _inputPackage;
        private string _outputPackage;
        private IPostReplyClient _postReply;
        private bool _encode;
        private SupermagObject _emptyObject;

        /// <summary>
        /// Создает экземпляр помошника
        /// </summary>
        /// <param name="filter">Связанный экземпляр фильтра</param>
        /// <param name="inputPackage">Полное имя входного файла пакета обмена</param>
        /// <param name="outputPackage">Полное имя выходного файла пакета обмена</param>
        /// <param name="postReply">Объект ответных сообщений</param>
        /// <param name="maxErrorCount">Максимально возможное число ошибок</param>
        /// <param name="encode">Признак режима выгрузки данных (false) и загрузки (true)</param>
        public FilterLogHelper(FilterBase filter, string inputPackage, string outputPackage, IPostReplyClient postReply,
                               int maxErrorCount, bool encode)
        {
            _filter = filter;
            _errorCount = 0;
            _inputPackage = inputPackage;
            _outputPackage = outputPackage;
            _postReply = postReply;
            _maxErrorCount = maxErrorCount;
            _encode = encode;
        }

        /// <summary>
        /// Добавляет сообщения об ошибке
        /// </summary>
        /// <param name="exception"></param>
        public void LogError(Exception exception)
        {
            // _emptyObject is never assigned, so this always passes the default SupermagObject.
            LogError(exception, _emptyObject);
        }

        /// <summary>
        /// Добавляет сообщения об ошибке
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="postObjectId">Идентификатор почтового объекта, к кому относится сообщение</param>
        public void LogError(Exception exception, SupermagObject postObjectId)
        {
            // Hidden exceptions are only logged, and only when they have a message. They are not
            // sent to the reply and not counted.
            if (exception is HiddenException)
            {
                if (!String.IsNullOrEmpty(exception.Message))
                {
                    if (_encode)
                    {
                        _filter.LogEncodeException(InputPackage, OutputPackage, postObjectId, exception);
                    }
                    else
                    {
                        _filter.LogDecodeException(InputPackage, OutputPackage, postObjectId, exception);
                    }
                }
                return;
            }
            if (_encode)
            {
                _filter.LogEncodeException(InputPackage, OutputPackage, postObjectId, exception);
            }
            else
            {
                _filter.LogDecodeException(InputPackage, OutputPackage, postObjectId, exception);
            }
            // The reply client is optional; without one, errors are only logged.
            if (_postReply != null)
            {
                _postReply.AddError(postObjectId, exception);
            }
            // A negative limit means no limit, but the counter still increases so WasErrors stays
            // true. The throw comes on the error after the limit: with a limit of 2, the third
            // error stops processing.
            if ((++_errorCount > _maxErrorCount) && _maxErrorCount >= 0)
            {
                if (_encode)
                {
                    throw new BaseException(String.Format("Число ошибок превысило {0}. Создание пакета «{1}» завершено.", _maxErrorCount, Path.GetFileName(OutputPackage)));
                }
                // For reading, the message names the input package being read.
                throw new BaseException(String.Format("Число ошибок превысило {0}. Чтение пакета «{1}» завершено.", _maxErrorCount, Path.GetFileName(InputPackage)));
            }
        }

        /// <summary>
        /// Возвращает полное имя входного файла пакета
        /// </summary>
        public string InputPackage
        {
            get { return _inputPackage; }
        }
        /// <summary>
        /// Возвращает полное имя выходного файла пакета
        /// </summary>
        public string OutputPackage
        {
            get { return _outputPackage; }
        }

        /// <summary>
        /// Возвращает ссылку на экземпляр фильтра
        /// </summary>
        public FilterBase Filter
        {
            get { return _filter; }
        }

        /// <summary>
        /// Признак получения сообщения об ошибке
        /// </summary>
        public bool WasErrors
        {
            get { return _errorCount > 0; }
        }
    }
}
