// Stand-in for the maker's platform: the exchange server's (host's) interfaces to a filter and the
// filter's to the host. The host side (ISmPostSessionParams, IPostReplyClient, ...) is implemented by
// whoever hosts the filter: the example and the tests.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Britevex.Core;
using Britevex.Server.Database;

namespace Britevex.Post.Connection
{
	public interface IPostFilter
	{
		void AttachDbaseConnection(IOracleDatabase connection, ISmPostSessionParams sessionParameters, string dbaseName, string login, string password);
		void GetPackagesNames(int sourceId, out string[] physicalPackages, out int packagesCount);
		void GetReplyPackagesNames(int sourceId, out string[] packages, out int packagesCount);
		void ClearPackagesCache();
		void GetVirtualPackagesNames(int sourceId, [MarshalAs(UnmanagedType.LPArray)] out string[] virtualPackages, out int packagesCount);
	}

	public interface IPostFilterServer
	{
		IOracleDatabase CreateDbaseConnection(string databaseName, string userName, string password, int processHandle, ISmPostSessionParams sessionParameters);
		bool PostReplySuccess { get; }
		string MakePhysicalPackageFileName(int physicalPackageId, int virtualPackageId, string virtualPackageName, int targetId);
		void EncodePackage(int physicalPackageId, int targetId, string inputVirtualPackage, string outputPhysicalPackage, IPostReplyClient postReply, out bool usePostReplyPackage, out string[] physicalPackagesNames);
		void EncodeReplyPackage(int targetId, IPostReplyControl replyControl, IPostReplyInfo replyInfo);
		bool DecodePackage(int sourceId, string inputPhysicalPackage, out string outputVirtualPackage, IPostReplyClient postReply);
		bool DecodeReplyPackage(int sourceId, string inputReplyPackage, out IPostReplyControl replyControl);
	}

	public interface IPostFilterController
	{
		ReadOnlyCollection<PostObjectRecord> GetPostObjectsInfo(int sourceId, string fullPath, out GetPostObjectsResult result);
		void RemoveOutputFiles(int targetId, string[] names, int namesLength);
		void ClearOutputFiles(int targetId);
		void RemoveInputFiles(int sourceId, string[] names, int namesLength);
		void ClearInputFiles(int sourceId);
	}

	public enum GetPostObjectsResult
	{
		Ok,
		NotSupported,
		Busy,
		FileNotFound,
		Error
	}

	public class PostPackageException : Exception
	{
		public PostPackageException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}

	// One object of a physical package, as the host's monitor lists it.
	public class PostObjectRecord
	{
		public PostObjectRecord(string objectType, string objectId)
			: this(objectType, objectId, 0, null, null, null)
		{
		}

		public PostObjectRecord(string objectType, string objectId, int paramInt, string paramStr, string description)
			: this(objectType, objectId, paramInt, paramStr, description, null)
		{
		}

		public PostObjectRecord(string objectType, string objectId, int paramInt, string paramStr, string description, string commentary)
		{
			ObjectType = objectType;
			ObjectId = objectId;
			ParamInt = paramInt;
			ParamStr = paramStr;
			Description = description;
			Commentary = commentary;
		}

		public string ObjectType { get; }
		public string ObjectId { get; }
		public int ParamInt { get; }
		public string ParamStr { get; }
		public string Description { get; }
		public string Commentary { get; }
	}

	public interface IPostReplyClient
	{
		void AddError(Exception exception);
		void AddError(ZentemexObject id, Exception exception);
	}

	public interface IPostReplyControl
	{
	}

	public interface IPostReplyInfo
	{
	}

	public enum PostSessionParameter
	{
		CommonData,
		LoadingOfficeId
	}

	// The host's session parameters, asked by PostSessionParameter number.
	public interface ISmPostSessionParams
	{
		object GetValue(int parameter);
	}

	public class PostSessionParameterWrapper
	{
		private readonly ISmPostSessionParams _parameters;

		public PostSessionParameterWrapper(ISmPostSessionParams parameters)
		{
			_parameters = parameters;
		}

		public string GetString(PostSessionParameter parameter)
		{
			return Convert.ToString(_parameters.GetValue((int)parameter), CultureInfo.InvariantCulture);
		}

		public int GetInt(PostSessionParameter parameter)
		{
			return Convert.ToInt32(_parameters.GetValue((int)parameter), CultureInfo.InvariantCulture);
		}
	}
}
