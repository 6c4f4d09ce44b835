namespace Britevex.Post.Filters.Utd {
	
	/// <summary>
	/// Tag and attribute names of the APPERAK reply element.
	/// </summary>
	static class ApperakTags {
		internal const string TagApperak = "APPERAK";
		// Атрибуты
		internal const string TagId = "ID";
		internal const string TagResult = "RESULT";
		internal const string TagCreatedAt = "CREATEDAT";
		internal const string TagSendDattim = "SENDDATTIM";
		// Атрибуты ошибки
		internal const string TagEdoId = "EDOID";
		internal const string TagClientGln = "CLIENTGLN";
		// Тексты ошибки
		internal const string TagErrorText = "ERRORTEXT";
	}
	
	/// <summary>
	/// Numeric values of the APPERAK result.
	/// </summary>
	enum ApperakResult {
		/// <summary>
		/// Принято
		/// </summary>
		Accepted = 1,
		/// <summary>
		/// Не принято
		/// </summary>
		Rejected = 2,
		/// <summary>
		/// неизвестный код ошибки протокола ЭДО
		/// </summary>
		Error = 3
	}
}
