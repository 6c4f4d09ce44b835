/*
 * Sends a package file to the UTD service by running curl through the CurlTransfer base. The
 * content type fixed at construction decides how the file is attached. Both post methods build
 * <scheme>://<host>:<port>/esb/send/<objectType> from HostUri. They add the same two prm-source
 * headers and return whatever RunCurl returns.
 */
using System;

using Britevex.Core;
using Britevex.Objects;
using Britevex.Server;

namespace Britevex.Post.Filters.Utd
{
	/// <summary>
	///  Реализует связь с УТД, используя системную утилиту curl
	/// </summary>
	public class UtdTransfer : Britevex.Core.Curl.CurlTransfer
	{
		/// <summary>
		/// Port passed to the base CurlTransfer constructor.
		/// </summary>
		private const int _UtdClientHttpPort = 80;
		private readonly string _contentType;

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="contentType">Тип контента. Возможные варианты: "multipart/form-data" или "text/plain".
		/// По умолчанию контент типа "multipart/form-data".</param>
		public UtdTransfer(string url, string contentType)
			: base(url, _UtdClientHttpPort)
		{
			// A null or empty value means multipart/form-data, and anything else outside the two
			// allowed values throws here. This keeps the default branches of the post methods
			// unreachable.
			_contentType = string.IsNullOrEmpty(contentType) ? "multipart/form-data" : contentType;
			if (!Safe.In(_contentType, "multipart/form-data", "text/plain"))
				throw new ArgumentException(string.Format("Недопустимое значение contentType {0}", contentType), "contentType");
		}

		/// <summary>
		/// Multipart sends the file as form field xml_file, while text/plain posts its body with a
		/// text/xml header. For example, path /tmp/p.xml and type WI give -F "xml_file=@/tmp/p.xml"
		/// … /esb/send/WI.
		/// </summary>
		public string PostUtdXmlPackage(string physicalPackage, string objectType)
		{
			string uri = new System.UriBuilder(HostUri.Scheme, 
			                                   HostUri.Host, 
			                                   HostUri.Port, 
			                                   string.Format(@"/esb/send/{0}", objectType)
			                                   ).ToString();

			string postStr;
			switch (_contentType)
			{
			case "multipart/form-data":
				postStr = "-F \"xml_file=@";
				break;

			case "text/plain":
				postStr = "-H \"Content-Type:text/xml\" -d \"@";
				break;

			default:
				throw new InternalException();
			}

			return RunCurl(postStr
			                + physicalPackage 
			                + "\"" 
			                + " -H \"prm-source-point-id:1000300\" -H \"prm-source-sync:1\" " 
			                + uri
			               );
		}

		/// <summary>
		/// Differs from the XML post only in the form field name, file, and in using a text/plain
		/// Content-Type for raw posting.
		/// </summary>
		public string PostUtdJsonPackage(string physicalPackage, string objectType)
		{
			string uri = new UriBuilder(HostUri.Scheme,
			                            HostUri.Host,
			                            HostUri.Port,
			                            string.Format(@"/esb/send/{0}", objectType)
			                           ).ToString();

			string postStr;
			switch (_contentType)
			{
				case "multipart/form-data":
					postStr = "-F \"file=@";
					break;

				case "text/plain":
					postStr = "-H \"Content-Type:text/plain\" -d \"@";
					break;

				default:
					throw new InternalException();
			}

			return RunCurl(postStr
							+ physicalPackage
							+ "\""
							+ " -H \"prm-source-point-id:1000300\" -H \"prm-source-sync:1\" "
							+ uri
						);
		}
	}
}
