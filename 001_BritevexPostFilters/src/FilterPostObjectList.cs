/*
 * Holds a list of post objects, each paired with its action info; the list is loaded from a
 * virtual package or filled by hand, then written to a new virtual package. Loading walks every
 * object key, skips the types in _SkipObjectTypes, and adds one entry per action found for that
 * key. Content is read for every action except Delete. Saving goes through the nested Saver, which
 * serializes each entry, registers its Fill data and an upload-order record, then disposes and
 * clears the list. Once AddPartial has been used, writing is held back until Saver.Dispose.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;

using Britevex.Core;
using Britevex.Core.Util;
using Britevex.Objects;
using Britevex.Server.Database;
using Britevex.Post.Connection;
using Britevex.Post.VirtualPackage;
using Britevex.Post.VirtualPackage.Objects;

#endregion using directives.

namespace Britevex.Post.Filters
{
	public class FilterPostObjectList : IDisposable
	{ 
		/// <summary>
		/// Object types in this set are skipped on load and again on save; CheckSkipObject compares
		/// the id's ObjectType against them.
		/// </summary>
		private static readonly ReadOnlyCollection<string> _SkipObjectTypes = 
			new ReadOnlyCollection<string>(new string[]{"OA", "RQ", "SY"});

		private IFilterLog _logHelper;
		private IRegisterFillData _document;//Для режима регистрации Fill данных. Объект для регистрации.
		/// <summary>
		/// Set from the scheme factory when loading from a package, or from the constructor
		/// argument in Fill-registration mode; the writer's Create receives it.
		/// </summary>
		private string _dbaseVersion;
		/// <summary>
		/// Entries keep insertion order, and repeated keys are allowed: a key with several actions
		/// gets one entry per action.
		/// </summary>
		private List<KeyValuePair<FilterPostObjectInfo, PostObject>> _objects;
		/// <summary>
		/// Set by AddPartial and never reset by it; while true, SavePortion writes nothing. Only
		/// Saver.Dispose clears it.
		/// </summary>
		private bool _hasPartialAdd = false;
		
		/// <summary>
		/// Opens the package at this path itself and disposes it once loading ends.
		/// </summary>
		public FilterPostObjectList
			(
			IFilterLog logHelper,
			string inputVirtualPackage,
			IOracleDatabase dataBase
			)
		{
			if (logHelper == null)
			{ throw new ArgumentNullException("logHelper");}
			if (string.IsNullOrEmpty(inputVirtualPackage))
			{ throw new ArgumentNullException("inputVirtualPackage");}
			if (dataBase == null)
			{ throw new ArgumentNullException("dataBase");}

			_logHelper = logHelper;
			_objects = new List<KeyValuePair<FilterPostObjectInfo, PostObject>>();

			Load(inputVirtualPackage, dataBase);
		}

		/// <summary>
		/// Reads from a reader the caller already opened; this constructor does not dispose it.
		/// </summary>
		public FilterPostObjectList
			(
			IFilterLog logHelper,
			IVirtualPackageReader inputVirtualPackage,
			IOracleDatabase dataBase
			)
		{
			if (logHelper == null)
			{ throw new ArgumentNullException("logHelper");}
			if (inputVirtualPackage == null)
			{ throw new ArgumentNullException("inputVirtualPackage");}
			if (dataBase == null)
			{ throw new ArgumentNullException("dataBase");}

			_logHelper = logHelper;
			_objects = new List<KeyValuePair<FilterPostObjectInfo, PostObject>>();

			Load(inputVirtualPackage, dataBase);
		}
		
		//Регистрация объектов исходя из данных раздела Fill 
		public FilterPostObjectList
			(
			IFilterLog logHelper,
			IRegisterFillData document,
			string dbaseVersion
			)
		{
			if (logHelper == null)
			{ throw new ArgumentNullException("logHelper");}
			if (string.IsNullOrEmpty(dbaseVersion))
			{ throw new ArgumentNullException("dbaseVersion");}
			if (document == null)
			{ throw new ArgumentNullException("document");}

			_logHelper = logHelper;
			// This constructor loads nothing; objects come only through Add or AddPartial, and
			// _document is set, so RegisterFillData asks it for every non-delete object.
			_document = document;
			_dbaseVersion = dbaseVersion;
			_objects = new List<KeyValuePair<FilterPostObjectInfo, PostObject>>();
		}

		/// <summary>
		/// Releases every PostObject still held; after a save the list is already empty, so this
		/// does nothing.
		/// </summary>
		public void Dispose()
		{
			for(int i = 0; i < _objects.Count; ++i)
			{ DisposableObject.SafeDispose(_objects[i].Value); }
		}

		public int Count
		{ get {return(_objects.Count);} }

		/// <summary>
		/// Appends with no duplicate check and no merging.
		/// </summary>
		public void Add
			(
			FilterPostObjectInfo key, 
			PostObject postObject
			)
		{
			_objects.Add(new KeyValuePair<FilterPostObjectInfo, PostObject>(key, postObject));
		}

		/// <summary>
		/// Merges only with the last entry. For example, adding A, A, B gives two entries (A with
		/// its tables merged, then B), but A, B, A gives three.
		/// </summary>
		public void AddPartial
			(
			FilterPostObjectInfo key,
			PostObject postObject
			)
		{
			_hasPartialAdd = true;
			if(_objects.Count > 0)
			{
				KeyValuePair<FilterPostObjectInfo, PostObject> last = _objects[_objects.Count - 1];
				if(last.Key.Id == key.Id)
				{ //Список отсортирован по объекту.
				  //Если последний же объект, то объединяем его, иначе - занос нового.
					ConcatenatePostObjects(_objects[_objects.Count - 1].Value, postObject);
					// The merged-in object is disposed here, so the caller must not use it after
					// this call.
					DisposableObject.SafeDispose(postObject);
				}
				else
				{ _objects.Add(new KeyValuePair<FilterPostObjectInfo, PostObject>(key, postObject)); }
			}
			else
			{ _objects.Add(new KeyValuePair<FilterPostObjectInfo, PostObject>(key, postObject)); }
		}

		public KeyValuePair<FilterPostObjectInfo, PostObject> this[int index]
		{ get{ return(_objects[index]); } }

		#region Load - загрузка объектов из виртуального пакета.

		private void Load
			(
			string inputVirtualPackage,
			IOracleDatabase dataBase
			)
		{
			using (IVirtualPackageReader package = new VirtualPackageData())
			{
				package.Open(inputVirtualPackage, -1, true);
				Load(package, dataBase);
			}
		}

		private void Load
			(
			IVirtualPackageReader reader,
			IOracleDatabase dataBase
			)
		{
			// Keys drive the loop below; GetActions scans the action records separately for each
			// key.
			ICollection objectInfos = (ICollection) reader.ObjectKeys;
			ICollection reccordInfos = (ICollection) reader.Objects;
			
			using (PostObjectSchemeFactory factory = new PostObjectSchemeFactory(dataBase))
			{
				// Recorded so a later Save can stamp the output package with the same database
				// version.
				_dbaseVersion = factory.DbaseVersion.ToString();
				
				foreach(SupermagObject id in objectInfos)
				{
					// A failure for one key is logged with that key and loading goes on; entries
					// already added for its earlier actions stay in the list.
					try
					{
						if(CheckSkipObject(id))
						{ continue; }

						// For a key with records Delete then Append, two entries are added: an
						// empty object for Delete, then one with content read from the package.
						List<PostAction> actions = GetActions(id, reccordInfos);
						for (int i = 0; i < actions.Count; ++i)
						{
							PostAction action = actions[i];
							// Passing a null reader for Delete makes GetPostObject build an empty
							// object from the scheme instead of reading content.
							PostObject postObject = GetPostObject
								(
								id, 
								((action == PostAction.Delete) ? null : reader),
								factory
								);
							Add( new FilterPostObjectInfo
									(
									id,
									PostXmlSchema.NameById(postObject.Scheme.Key),
									action
									),
								postObject );
						}
					}
					catch(Exception exc)
					{ _logHelper.LogError(exc, id); }
				}
			}
		}

		/// <summary>
		/// Static so that Saver can apply the same filter when writing.
		/// </summary>
		public static bool CheckSkipObject(SupermagObject id)
		{
			return _SkipObjectTypes.Contains(id.ObjectType);
		}

		/// <summary>
		/// Each call scans every record, so loading costs keys times records comparisons. A key
		/// with no record defaults to a single Append.
		/// </summary>
		private List<PostAction> GetActions(SupermagObject key, ICollection objectsInfo)
		{
			List<PostAction> result = new List<PostAction>();
			foreach(PostObjectInfo objInfo in objectsInfo)
			{
				if(objInfo.Id == key)
				{ result.Add(objInfo.Info.Action); }
			}
			if(result.Count == 0)
			{ result.Add(PostAction.Append); }
			return(result);
		}

		private PostObject GetPostObject
			(
			SupermagObject id,
			IVirtualPackageReader reader,
			PostObjectSchemeFactory factory
			)
		{
			if(reader == null)
			{//Имитация добавления новых объектов.
				return(new PostObject(factory, id));
			}
			// The formatter reads the object's content for this id from the package reader.
			using (PostObjectV30Formatter formatter = new PostObjectV30Formatter())
			{
				formatter.VirtualPackageReader = reader;
				return(formatter.Deserialize(factory, id, null));
			}
		}

		#endregion Load - загрузка объектов из виртуального пакета.

		#region Save - сохранение объектов в виртуальный пакет.

		/// <summary>
		/// SavePortion writes the current entries, and disposing the Saver writes whatever is left
		/// and closes the package. After AddPartial, the portion call writes nothing and everything
		/// is written during disposal.
		/// </summary>
		public void Save
			(
			string outputVirtualPackage,
			string comment
			)
		{
			using (Saver saver = new Saver(this, outputVirtualPackage, comment))
			{ saver.SavePortion(); }
		}

		/// <summary>
		/// Writes one Fill record per selected table column, keyed by the object's type and id from
		/// its scheme. If content is null, nothing is written.
		/// </summary>
		private void RegisterFillData
			(
			IVirtualPackageWriter writer,
			PostObject postObject,
			FilterPostObjectInfo objectInfo
			)
		{
			//Регистрация всех типов Fill данных для объекта.
			DataSet ds = postObject.Content;
			if(ds == null)
			{ return; }
			for (int i = 0; i < ds.Tables.Count; ++i)
			{
				DataTable dt = ds.Tables[i];
				// A table is registered if the document asks for it or the object info allows it;
				// each column is checked the same way. A list loaded from a package has no document.
				if( (_document != null && _document.NeedRegisterTable(dt.TableName, objectInfo.SchemaName, postObject.Scheme.Key)) ||
					objectInfo.AllowRegisterFillData(dt.TableName)
					)
				{
					for (int j = 0; j < dt.Columns.Count; ++j)
					{
						if((_document != null && _document.NeedRegisterColumn(dt.TableName, dt.Columns[j].ColumnName, objectInfo.SchemaName, postObject.Scheme.Key)) ||
							objectInfo.AllowRegisterFillData(dt.TableName, dt.Columns[j].ColumnName)
							)
						{
							//Запись информации о Fill
							writer.RegisterFillData
								(
								new SVPFillDataTotal
									(
									postObject.Scheme.Key.ObjectType,
									postObject.Scheme.Key.ObjectId,
									dt.TableName,
									dt.Columns[j].ColumnName
									)
								);
						}
					}
				}
			}
		}

		/// <summary>
		/// A single PostInfo is shared by all entries, so Action and the parameters are overwritten
		/// for each entry while Commentary stays the same.
		/// </summary>
		private void RegisterUplOrder
			(
			IVirtualPackageWriter writer,
			FilterPostObjectInfo xmlPostObjectInfo,
			PostInfo postInfo
			)
		{
			postInfo.Action = xmlPostObjectInfo.Action;
			postInfo.ParamStr = xmlPostObjectInfo.ParamStr;
			postInfo.ParamInt = xmlPostObjectInfo.ParamInt;
			// Runs for every entry that is not skipped, Delete included.
			writer.RegisterObject(xmlPostObjectInfo.Id, postInfo);
		}

		private void SerializePostObject
			(
			PostObject postObject,
			IVirtualPackageWriter writer
			)
		{
			// Objects with no content are not serialized and register no Fill data, but their
			// action record is still written.
			if(postObject.Content == null)
			{ return; }
			
			using (PostObjectV30Formatter formatter = new PostObjectV30Formatter())
			{
				formatter.VirtualPackageWriter = writer;
				formatter.Serialize(postObject);
			}
		}

		/// <summary>
		/// Only tables already in the target are merged, so tables found only in the added object
		/// are dropped. DataTable.Merge matches rows by primary key when one is defined and
		/// otherwise appends them.
		/// </summary>
		private void ConcatenatePostObjects(PostObject postObject, PostObject adding)
		{
			foreach (DataTable dt in postObject.Content.Tables)
			{
				DataTable addTable = adding.Content.Tables[dt.TableName];
				if(addTable != null)
				{	dt.Merge(addTable); }
			}
		}

		#region Nested type: Saver

		/// <summary>
		/// Writes the owner's list into one package, possibly over several portions; the writer is
		/// created on the first portion that has something to write.
		/// </summary>
		public class Saver : IDisposable
		{
			private FilterPostObjectList _owner;
			private IVirtualPackageWriter _writer;
			private PostInfo _postInfo;
			private string _outputVirtualPackage;
		
											  
			public Saver
				(
				FilterPostObjectList owner,
				string outputVirtualPackage,
				string comment
				)
			{
				if(owner == null)
				{ throw new ArgumentNullException("owner"); }
				if(string.IsNullOrEmpty(outputVirtualPackage))
				{ throw new ArgumentNullException("outputVirtualPackage"); }

				_owner = owner;
				_outputVirtualPackage = outputVirtualPackage;
				_postInfo = new PostInfo();
				_postInfo.Commentary = comment;
			}

			public void SavePortion()
			{
				// If the list is empty every time, no package file is ever created, and Dispose
				// has no writer to close.
				if(_owner._objects.Count == 0 || _owner._hasPartialAdd)
				{ return;}

				if(_writer == null)
				{
					_writer = new VirtualPackageData();
					// The package is stamped with the local time at which the first portion is
					// written.
					_writer.Create(_outputVirtualPackage, DateTime.Now, _owner._dbaseVersion);
				}
			
				for (int i = 0; i < _owner._objects.Count; ++i)
				{
					KeyValuePair<FilterPostObjectInfo, PostObject> kvp = _owner._objects[i];
					try
					{
						if(CheckSkipObject(kvp.Key.Id))
						{ continue; }

						// Delete entries carry no content, so only their action record is written.
						if(kvp.Key.Action != PostAction.Delete)
						{
							_owner.SerializePostObject(kvp.Value, _writer);
							_owner.RegisterFillData(_writer, kvp.Value, kvp.Key);
						}
						_owner.RegisterUplOrder(_writer, kvp.Key, _postInfo);
					}
					catch(Exception exc)
					{ _owner._logHelper.LogError(exc, kvp.Key.Id); }
				}
				// Clearing after the write lets the next portion start fresh; the written objects
				// are released, and objects that failed are logged and dropped, not retried.
				for (int i = 0; i < _owner._objects.Count; ++i)
				{ DisposableObject.SafeDispose(_owner._objects[i].Value); }
				_owner._objects.Clear();
			}

			/// <summary>
			/// Clearing the partial flag first lets this final SavePortion write the merged
			/// objects. The writer is disposed even if writing or Close throws.
			/// </summary>
			public void Dispose()
			{
				try
				{
					_owner._hasPartialAdd = false;
					SavePortion();
					if(_writer != null)
					{ _writer.Close(); }
				}
				finally
				{ DisposableObject.SafeDispose(ref _writer); }
			}
		}

		#endregion Nested type: Saver

		#endregion Save - сохранение объектов в виртуальный пакет.
	}
}
