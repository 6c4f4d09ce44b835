/*
 * Turns the server's JSON reply into a UtdResponseRecord. Empty input gives a failure with a fixed
 * message, and a parse error gives a failure that quotes the raw response.
 */
using System;
using Newtonsoft.Json.Linq;
using Britevex.Core;

namespace Britevex.Post.Filters.Utd
{
	public class UtdResponseDecoder
	{
		public static UtdResponseRecord DecodeResponse(string response)
		{
			try
			{
				if (string.IsNullOrEmpty(response))
					return new UtdResponseRecord(false, "Нет ответа от сервера ЭДО");
				JObject obj = JObject.Parse(response);
				bool result = obj.Value<bool>("result");
				string desc = obj.Value<string>("description");
				return new UtdResponseRecord(result, desc);
			}
			catch (Exception)
			{
				return new UtdResponseRecord(false, "Ответ сервера ЭДО не распознан [" + response + "]");
			}
		}
	}
}
