/*
 * Exposes a confirmation schema's validation, its item key field, and which optional header and
 * item fields it carries.
 */
namespace Britevex.Post.Filters.Utd {

	public interface IUtdConfirmSchema {
		void Validate();
		UtdArticleKey ArticleKey { get; }
		bool UseClientData { get; }
		bool UseOurClientData { get; }
		bool UseLocationData { get; }
		bool UseSpecificationField(string fieldName);
	}
}
