namespace Britevex.Post.Filters.Utd {
	
	/// <summary>
	/// Classifier codes written into outgoing tax-service documents.
	/// </summary>
	static class UtdTaxDocumentationClassifier {
		/// <summary>
		/// Усовеовенствованный документ
		/// </summary>
		internal const string Utd = "1115132";
		/// <summary>
		/// Усовеовенствованный корректировочный документ
		/// </summary>
		internal const string Ucd = "1115133";
	}
}
