/*
 * Fixed IUtdConfirmSchema: Validate does nothing, items are keyed by barcode, and every optional
 * header block and specification field reports false, so the writers emit only mandatory data.
 */
using Britevex.Core;
using Britevex.Objects;

namespace Britevex.Post.Filters.Utd
{
	internal class UIConfirmSchemaFns : IUtdConfirmSchema
	{
	    public void Validate() {}
		public UtdArticleKey ArticleKey { get { return UtdArticleKey.Barcode; } }
		public bool UseClientData { get { return false; } }
		public bool UseOurClientData { get { return false; } }
		public bool UseLocationData { get { return false; } }
		public bool UseSpecificationField( string fieldName ) { return false; }

		public UIConfirmSchemaFns()
		{
		}
	}
}
