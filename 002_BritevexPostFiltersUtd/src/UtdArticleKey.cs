/*
 * Names the field that identifies an item; None means no key has been found.
 */
namespace Britevex.Post.Filters.Utd {

	public enum UtdArticleKey {
		None,
		Article,
		SupplierArticle,
		Barcode
	}
}
