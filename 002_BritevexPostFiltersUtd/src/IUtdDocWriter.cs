/*
 * Builds a reply document from a header record and accepted item records, then saves it to a file.
 */
namespace Britevex.Post.Filters.Utd {
	
	public interface IUtdDocWriter {
		void AppendRoot();
		void AppendReply(ReplyHeaderRecord data);
		void AppendReplyAcceptedItem(string docWI, ReplyItemRecord item);
		void Save(string fileName);
	}
}
