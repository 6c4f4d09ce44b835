/*
 * Shared string constants: upper-case XML and JSON schema file extensions, plus one $(...)
 * placeholder token.
 */
#region Using directives


using Britevex.Core;
using Britevex.Objects;

using Newtonsoft.Json.Schema;

#endregion


namespace Britevex.Post.Filters.Utd
{
	public class PostUtdSchema
	{
		public const string SchemaXmlExt		= ".XSD"; 
		public const string SchemaJsonExt		= ".JSON";
		public const string SchemaValue_DocExchId = "$(DOCEXCHID)";
	}
}
