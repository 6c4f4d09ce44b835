/*
 * Contract for encoders that take post objects one at a time, then report emptiness and save their
 * accumulated output.
 */
namespace Britevex.Post.Filters.Utd {
	using Britevex.Server.Database;
	using Britevex.Post;


	interface IUDEncoder {
		void DoEncode(FilterPostObjectInfo postObjectInfo, PostObject postObject);
		bool IsEmpty { get; }
		string[] SaveAll(string fileName);
	}
}
