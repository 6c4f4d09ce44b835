/*
 * Holds the Cyrillic element and attribute names used for the document package XML: the file
 * wrapper, the participant block and its receiver attribute, the document and its parts, item
 * identification sub-elements, identifier/value pairs and the reply block.
 */
namespace Britevex.Post.Filters.Utd {

	static class UtdFnsTags {
		// Теги выгружаемого пакета (@Файлы@\@Файл@)
		internal const string TagFiles = "Файлы";
		internal const string TagFile = "Файл";

		internal const string TagClients = "СвУчДокОбор";
		// Атрибуты
		internal const string TagClientReceive = "ИдПол";

		internal const string TagDocument = "Документ";
		internal const string TagFunction = "Функция";
		internal const string TagDocInfo = "СвСчФакт";
		internal const string TagSpec = "ТаблСчФакт";
		internal const string TagSpecItem = "СведТов";
		internal const string TagSpecSubItem = "НомСредИдентТов";
		internal const string TagInfo2 = "ИнфПолФХЖ2";
		internal const string TagIParamName = "Идентиф";
		internal const string TagIParamValue = "Значен";
		internal const string TagReplyInfo = "ИнфПок";
	}
}
