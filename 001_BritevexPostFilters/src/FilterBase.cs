/*
 * Shared machinery for a post filter that turns virtual packages into physical package files and
 * back, against an Oracle database. The explicit interface methods mostly validate arguments,
 * delegate to protected Impl methods that subclasses supply, and log through ServerErrorHandler
 * before rethrowing. A connection must first be opened by CreateDbaseConnection or attached by
 * AttachDbaseConnection, and the coding methods check it through AssertConnectionInitialized. Post
 * locations load lazily on first use. Physical package lists are cached per directory and
 * extension set until ClearPackagesCache. Decoding writes a .SVP file under a per-source folder
 * and, on success, backs up or deletes the input file.
 */
namespace Britevex.Post.Filters
{
    using System;
    using System.IO;
    using Oracle.ManagedDataAccess.Client;
    using Britevex.Core;
    using Britevex.Objects;
    using Britevex.Post.Connection;
    using Britevex.Server;
    using Britevex.Server.Database;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;

    public abstract class FilterBase : IPostFilterServer, IPostFilterController, IPostFilter, IDisposable
    {
        /// <summary>
        /// Set by CreateDbaseConnection (a new OracleDb) or by AttachDbaseConnection (a wrapper
        /// around a supplied connection); AssertConnectionInitialized treats null as not connected.
        /// </summary>
        private IOracleDatabase _database;
        /// <summary>
        /// Filled only by the PostLocations getter and not touched by CloseDbaseConnection, so
        /// locations loaded once stay in use after a reconnect.
        /// </summary>
        private PostLocationCollection _postLocations;
        private PostSessionParameterWrapper _sessionParameters;
        private ConnectionParams _connectionParams;
        /// <summary>
        /// Maps a key made of the directory plus the extensions, joined by ';', to the sorted full
        /// paths found there. It is null until FindPhysicalPakages first runs, and again after
        /// DefaultClearPackagesCache.
        /// </summary>
        private Dictionary<string, string[]> _physicalPackagesCache = null;

        public abstract string FilterId { get; }

        /// <summary>
        /// Sorts package paths by file name without extension, ignoring case, and breaks ties with
        /// the whole path, also ignoring case. For example, D:\a\B.zip and C:\b\b.svp tie on the
        /// name, so the path decides and C:\b\b.svp comes first.
        /// </summary>
        private class FileNameComparer : Singleton<FileNameComparer>, IComparer<string>
        {
            private FileNameComparer()
            {
            }

            public int Compare(string x, string y)
            {
                int result = String.Compare(Path.GetFileNameWithoutExtension(x), Path.GetFileNameWithoutExtension(y), true);
                if (result != 0)
                    return result;
                return String.Compare(x, y, true);
            }
        }

        /// <summary>
        /// Read-only bundle handed to EncodePackageImpl and DecodePackageImpl; DbaseId carries the
        /// target id when encoding and the source id when decoding.
        /// </summary>
        protected class FilterArguments
        {
            private int _dbaseId;
            private string _inputPackage;
            private string _outputPackage;
            private IPostReplyClient _postReply;

            public FilterArguments(int dbaseId, string inputPackage, string outputPackage, IPostReplyClient postReply)
            {
                _dbaseId = dbaseId;
                _inputPackage = inputPackage;            
                _outputPackage = outputPackage;
                _postReply = postReply; 
            }

            public string InputPackage
            {
                get { return _inputPackage; }
            }
        
            public string OutputPackage
            {
                get { return _outputPackage; }
            }

            public int DbaseId
            {
                get { return _dbaseId; }
            }

            public IPostReplyClient PostReply
            {
                get { return _postReply; }
            }
        }


        protected FilterBase()
        {
        }

        /// <summary>
        /// Records the filter under the PostFilters key as a subkey named filterId. The display
        /// name is its default value, and the class's Guid attribute, wrapped in braces, is stored
        /// as ClassId. The class must carry a GuidAttribute; otherwise guid is null and reading
        /// Value throws.
        /// </summary>
        protected static void RegisterFilter(Type filterClass, string filterId, string name)
        {
            GuidAttribute guid = (GuidAttribute)Attribute.GetCustomAttribute(filterClass, typeof(GuidAttribute));
            using (PersistApp app = new PersistApp())
            {
                string filterKeyPath = Path.Combine(SmPersistKeys.GetName(SmPersistKeys.NameIndex.PostFilters), filterId);
                app.SetValue(new PersistKey(true, filterKeyPath, String.Empty), name);
                app.SetValue(new PersistKey(true, filterKeyPath, SmPersistKeys.GetName(SmPersistKeys.NameIndex.ClassId)),
                    "{" + guid.Value + "}");
            }
        }

        /// <summary>
        /// Deletes the subkey that RegisterFilter created for filterId.
        /// </summary>
        protected static void UnregisterFilter(string filterId)
        {
            using (PersistApp app = new PersistApp())
            {
                string filterKeyPath = Path.Combine(SmPersistKeys.GetName(SmPersistKeys.NameIndex.PostFilters), filterId);
                app.DeleteKey(new PersistKey(true, filterKeyPath, String.Empty));
            }
        }

        /// <summary>
        /// Only closes the connection; loaded post locations and the package cache are kept.
        /// </summary>
        public void Dispose()
        {
            CloseDbaseConnection();
        }

        /// <summary>
        /// Uses a connection opened elsewhere, wrapped in OracleDbWrapper, after closing any
        /// previous one. Unlike CreateDbaseConnection, it starts no database session.
        /// </summary>
        void IPostFilter.AttachDbaseConnection(IOracleDatabase connection, ISmPostSessionParams sessionParameters, string dbaseName, string login, string password)
        {
            try
            {
                CloseDbaseConnection();
                _sessionParameters = new PostSessionParameterWrapper(sessionParameters);
                _database = new OracleDbWrapper(connection);
                _connectionParams = new ConnectionParams(dbaseName, login, password);    
            }
            catch (Exception x)
            {
                ServerErrorHandler.LogException(x);
                throw;
            }
        }

        /// <summary>
        /// Not wrapped in logging here, since the default GetPackagesNamesImpl logs and rethrows by
        /// itself.
        /// </summary>
        void IPostFilter.GetPackagesNames(int sourceId, out string[] physicalPackages, out int packagesCount)
        {
            GetPackagesNamesImpl(sourceId, out physicalPackages, out packagesCount);
        }

        void IPostFilter.GetReplyPackagesNames(int sourceId, out string[] packages, out int packagesCount)
        {
            try
            {
                GetReplyPackagesNamesImpl(sourceId, out packages, out packagesCount);
            }
            catch (Exception x)
            {
                ServerErrorHandler.LogException(x);
                throw;
            }
        }

        void IPostFilter.ClearPackagesCache()
        {
            // Forgets every cached package list, so the next lookup rereads the directories.
            DefaultClearPackagesCache();
        }

        void IPostFilter.GetVirtualPackagesNames(int pSourceId,
            [MarshalAs(UnmanagedType.LPArray)] out string[] pVirtualPackages, out int pPackagesCount)
        {
            // The default implementation never throws; any error yields an empty list.
            GetVirtualPackagesNamesImpl(pSourceId, out pVirtualPackages, out pPackagesCount);
        }

        /// <summary>
        /// Opens a new database from the connection parameters and starts a session through
        /// NewZentemexSession. _connectionParams is set only after the session starts. On any
        /// failure, CloseDbaseConnection disposes the half-opened database before the error is
        /// logged and rethrown.
        /// </summary>
        IOracleDatabase IPostFilterServer.CreateDbaseConnection(string databaseName, string userName, string password, int processHandle, ISmPostSessionParams sessionParameters)
        {
            try
            {
                CloseDbaseConnection();
                _sessionParameters = new PostSessionParameterWrapper(sessionParameters);
                ConnectionParams connectionParams = new ConnectionParams(databaseName, userName, password);
                _database = new OracleDb(connectionParams.ToString());
                NewZentemexSession(processHandle);
                _connectionParams = connectionParams;
            }
            catch (Exception x)
            {
                CloseDbaseConnection();
                ServerErrorHandler.LogException(x);
                throw;
            }
            return _database;
        }

        /// <summary>
        /// Clears the session parameters, disposes the database through SafeDispose and replaces
        /// the connection parameters with an empty instance. It runs before every new connection,
        /// after a failed CreateDbaseConnection and on Dispose.
        /// </summary>
        protected virtual void CloseDbaseConnection()
        {
            _sessionParameters = null;
            DisposableObject.SafeDispose(ref _database);
            _connectionParams = new ConnectionParams();
        }

        bool IPostFilterServer.PostReplySuccess
        {
            get
            {
                return PostReplySuccess;
            }
        }

        /// <summary>
        /// Reported as IPostFilterServer.PostReplySuccess; false unless a subclass overrides it.
        /// </summary>
        protected virtual bool PostReplySuccess
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Ignores both package ids; the name comes only from the virtual package name and the
        /// target location.
        /// </summary>
        string IPostFilterServer.MakePhysicalPackageFileName(int physicalPackageId, int virtualPackageId, string virtualPackageName, int targetId)
        {
            try
            {
                return DefaultMakePhysicalPackageFileName(virtualPackageName, targetId);
            }
            catch (Exception x)
            {
                ServerErrorHandler.LogException(x);
                throw;
            }
        }

        /// <summary>
        /// Argument and connection checks in CheckOnCoding fail through the outer catch, which logs
        /// and rethrows. A failure inside EncodePackageImpl is absorbed instead. The outputs become
        /// usePostReplyPackage true and null package names, the error is logged and added to
        /// postReply when one is given, and the call returns normally.
        /// </summary>
        void IPostFilterServer.EncodePackage(int physicalPackageId, int targetId, string inputVirtualPackage, string outputPhysicalPackage, IPostReplyClient postReply, out bool usePostReplyPackage, out string[] physicalPackagesNames)
        {
            try
            {
                CheckOnCoding(inputVirtualPackage, outputPhysicalPackage);
                try
                {
                    EncodePackageImpl(new FilterArguments(targetId, inputVirtualPackage, outputPhysicalPackage, postReply), out usePostReplyPackage, out physicalPackagesNames);
                }
                catch (Exception x)
                {
                    usePostReplyPackage = true;
                    physicalPackagesNames = null;
                    LogEncodeException(inputVirtualPackage, outputPhysicalPackage, new ZentemexObject(), x);
                    if (postReply != null)
                        postReply.AddError(x);
                }
            }
            catch (Exception x)
            {
                ServerErrorHandler.LogException(x);
                throw;
            }
        }

        /// <summary>
        /// Nulls are rejected before the connection check, each with the parameter's name.
        /// </summary>
        void IPostFilterServer.EncodeReplyPackage(int targetId, IPostReplyControl replyControl, IPostReplyInfo replyInfo)
        {
            try
            {
                if (replyControl == null)
                    throw new ArgumentNullException("replyControl");
                if (replyInfo == null)
                    throw new ArgumentNullException("replyInfo");
                AssertConnectionInitialized();
                EncodeReplyPackageImpl(targetId, replyControl, replyInfo);
            }
            catch (Exception x)
            {
                ServerErrorHandler.LogException(x);
                throw;
            }
        }

        bool IPostFilterServer.DecodePackage(int sourceId, string inputPhysicalPackage, out string outputVirtualPackage, IPostReplyClient postReply)
        {
            try
            {
                // Builds the virtual package name from the input file name with a .SVP extension,
                // inside the source's folder. For example, input D:\in\pkg01.zip for a source
                // whose folder is C:\data\From_Main gives C:\data\From_Main\pkg01.SVP.
                outputVirtualPackage = Path.Combine(InputVirtualPackagePath(sourceId), Path.ChangeExtension(Path.GetFileName(Safe.AvoidNull(inputPhysicalPackage)), ".SVP"));
                CheckOnCoding(outputVirtualPackage, inputPhysicalPackage);
                try
                {
                    // Starts false so that an exception from DecodePackageImpl keeps the input
                    // file; only a true result triggers SaveBack in finally.
                    bool result = false;
                    try
                    {
                        return result = DecodePackageImpl(new FilterArguments(sourceId, inputPhysicalPackage, outputVirtualPackage, postReply));
                    }
                    finally
                    {
                        try
                        {
                            // A failure while backing up or deleting the input is logged but
                            // swallowed, so a successful decode still returns true.
                            if (result)
                                SaveBack(sourceId, inputPhysicalPackage);
                        }
                        catch (Exception x)
                        {
                            ServerErrorHandler.LogException(x);
                        }
                    }
                }
                catch (Exception x)
                {
                    try
                    {
                        // Removes a partly written virtual package; a failure to delete it is
                        // ignored so the original error is still reported.
                        File.Delete(outputVirtualPackage);
                    }
                    catch (Exception)
                    {
                    }
                    LogDecodeException(inputPhysicalPackage, outputVirtualPackage,
                        new ZentemexObject(), x);
                    if (postReply != null)
                        postReply.AddError(x);
                    // Decode errors are reported through postReply and the log and give false
                    // rather than an exception.
                    return false;
                }
            }
            catch (Exception x)
            {
                ServerErrorHandler.LogException(x);
                throw;
            }
        }

        bool IPostFilterServer.DecodeReplyPackage(int sourceId, string inputReplyPackage, out IPostReplyControl replyControl)
        {
            try
            {
                // An empty name is rejected before the connection is checked.
                if (Safe.IsEmpty(inputReplyPackage))
                    throw new ArgumentNullException("inputReplyPackage", "Не задано имя пакета подтверждения");
                AssertConnectionInitialized();
                return DecodeReplyPackageImpl(sourceId, inputReplyPackage, out replyControl);
            }
            catch (Exception x)
            {
                ServerErrorHandler.LogException(x);
                throw;
            }
        }

        /// <summary>
        /// Lists input-directory files with the accepted extensions through the package cache,
        /// logging and rethrowing any failure.
        /// </summary>
        protected virtual void GetPackagesNamesImpl(int sourceId, out string[] physicalPackages, out int packagesCount)
        {
            try
            {
                DefaultGetPackagesNames(sourceId, out physicalPackages, out packagesCount);
            }
            catch (Exception x)
            {
                ServerErrorHandler.LogException(x);
                throw;
            }
        }

        protected abstract void GetReplyPackagesNamesImpl(int sourceId, out string[] packages, out int packagesCount);

        /// <summary>
        /// Lists the .SVP files in the source's virtual package folder as full paths sorted by
        /// FileNameComparer. Any failure, including one from InputVirtualPackagePath, yields an
        /// empty list without logging.
        /// </summary>
        protected virtual void GetVirtualPackagesNamesImpl(int sourceId, out string[] virtualPackages, out int packagesCount)
        {
            try
            {
                const string VirtualPackages = "*.SVP";

                string path = InputVirtualPackagePath(sourceId);

                if (String.IsNullOrEmpty(path))
                {
                    virtualPackages = new string[0];
                    packagesCount = virtualPackages.Length;
                    return;
                }

                DirectoryInfo dirInfo = new DirectoryInfo(path);
                FileInfo[] files = dirInfo.GetFiles(VirtualPackages);
                virtualPackages = new string[files.Length];
                for (int index = 0; index < files.Length; index++)
                    virtualPackages[index] = files[index].FullName;
                Array.Sort(virtualPackages, FileNameComparer.Instance);
                packagesCount = virtualPackages.Length;
            }
            catch (Exception)
            {
                virtualPackages = new string[0];
                packagesCount = virtualPackages.Length;
            }
        }

        protected abstract void EncodePackageImpl(FilterArguments args, out bool usePostReplyPackage, out string[] physicalPackagesNames);

        protected abstract bool DecodePackageImpl(FilterArguments args);

        protected abstract void EncodeReplyPackageImpl(int targetId, IPostReplyControl replyControl, IPostReplyInfo replyInfo);

        protected abstract bool DecodeReplyPackageImpl(int sourceId, string inputReplyPackage, out IPostReplyControl replyControl);

        /// <summary>
        /// A missing file is not an error; a failed delete is logged and rethrown.
        /// </summary>
        virtual protected void RemoveFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                    File.Delete(fileName);
            }
            catch (Exception x)
            {
                ServerErrorHandler.LogException(x);
                throw;
            }
        }

        /// <summary>
        /// Path.Combine returns the second path when it is rooted, so fileNames may be bare names
        /// inside directory or full paths as Directory.GetFiles gives them. With ignoreErrors, each
        /// failure is logged and the loop goes on. Without it, the first failure stops the loop and
        /// earlier deletions stay done.
        /// </summary>
        protected void RemoveFiles(string[] fileNames, string directory, bool ignoreErrors)
        {
            for (int index = 0; index < fileNames.Length; index++)
                try
                {
                    string outPath = Path.Combine(directory, fileNames[index]);
                    RemoveFile(outPath);
                }
                catch (Exception x)
                {
                    if (ignoreErrors)
                        ServerErrorHandler.LogException(x);
                    else
                        throw;
                }
        }

        /// <summary>
        /// Keeps the input only when the location defines SaveBak as true, by moving it to the same
        /// name with a BAK extension and replacing any earlier backup; otherwise it deletes the
        /// input. An unregistered sourceId throws from the PostLocations indexer.
        /// </summary>
        protected virtual void SaveBack(int sourceId, string inputPhysicalPackage)
        {
            if (PostLocations[sourceId].IsParameter("SaveBak") &&
                PostLocations[sourceId].GetParameterBool("SaveBak"))
            {
                string newName = Path.ChangeExtension(inputPhysicalPackage, "BAK");
                ServiceFunc.MoveOverwrite(inputPhysicalPackage, newName);
            }
            else
            {
                File.Delete(inputPhysicalPackage);
            }
        }

        protected abstract string PhysicalPackageExtension(int targetId);

        protected abstract ReadOnlyCollection<PostObjectRecord> GetPostObjectsInfoImpl(int sourceId, string fullPath, out bool fileIsBusy);

        /// <summary>
        /// Maps outcomes to a result code: a busy file gives Busy, a null collection gives
        /// NotSupported, and anything else gives Ok. No exception escapes. Each one returns null
        /// with FileNotFound, with Busy on a sharing violation, or with Error, and only the Error
        /// cases are logged. A PostPackageException is judged the same way by its inner exception.
        /// </summary>
        ReadOnlyCollection<PostObjectRecord> IPostFilterController.GetPostObjectsInfo(int sourceId, string fullPath, out GetPostObjectsResult result)
        {
            try
            {
                bool fileIsBusy;
                ReadOnlyCollection<PostObjectRecord> res = GetPostObjectsInfoImpl(sourceId, fullPath, out fileIsBusy);
                if (fileIsBusy)
                {
                    result = GetPostObjectsResult.Busy;
                    return null;
                }
                result = res == null ? GetPostObjectsResult.NotSupported : GetPostObjectsResult.Ok;
                return res;
            }
            catch (PostPackageException x)
            {
                result = GetPostObjectsResult.Error;
                if (x.InnerException != null)
                {
                    if (x.InnerException is FileNotFoundException)
                        result = GetPostObjectsResult.FileNotFound;
                    else
                        if (x.InnerException is IOException && ServiceFunc.IsSharingViolation(x.InnerException as IOException))
                            result = GetPostObjectsResult.Busy;
                }
                if (result == GetPostObjectsResult.Error)
                    ServerErrorHandler.LogException(x);
            }
            catch (FileNotFoundException)
            {
                result = GetPostObjectsResult.FileNotFound;
            }
            catch (IOException x)
            {
                if (ServiceFunc.IsSharingViolation(x))
                {
                    result = GetPostObjectsResult.Busy;
                }
                else
                {
                    ServerErrorHandler.LogException(x);
                    result = GetPostObjectsResult.Error;
                }
            }
            catch (Exception x)
            {
                ServerErrorHandler.LogException(x);
                result = GetPostObjectsResult.Error;
            }
            return null;
        }

        /// <summary>
        /// A null list counts as empty, and namesLength must equal the array length. Delete errors
        /// are not ignored, so the first one stops the removal.
        /// </summary>
        void IPostFilterController.RemoveOutputFiles(int targetId, string[] names, int namesLength)
        {
            if (names == null)
                names = new string[0];
            if (names.Length != namesLength)
                throw new InternalException("Некорректный список имён файлов для удаления");
            string outputPath = PostLocations[targetId].OutputDirectory;
            RemoveFiles(names, outputPath, false);
        }

        /// <summary>
        /// A missing output directory is a no-op; delete errors are logged and skipped.
        /// </summary>
        void IPostFilterController.ClearOutputFiles(int targetId)
        {
            string outputPath = PostLocations[targetId].OutputDirectory;
            if (!Directory.Exists(outputPath))
                return;
            string[] fileNames = Directory.GetFiles(outputPath);
            RemoveFiles(fileNames, outputPath, true);
        }

        void IPostFilterController.RemoveInputFiles(int sourceId, string[] names, int namesLength)
        {
            if (names == null)
                names = new string[0];
            if (names.Length != namesLength)
                throw new InternalException("Некорректный список имён файлов для удаления");
            string inputPath = PostLocations[sourceId].InputDirectory;
            RemoveFiles(names, inputPath, false);
        }

        void IPostFilterController.ClearInputFiles(int sourceId)
        {
            ClearInputFilesImpl(sourceId);
        }

        /// <summary>
        /// Null while no database is set.
        /// </summary>
        public OracleTransConn Connection
        {
            get
            {
                if (_database == null)
                    return null;
                return _database.Connection;
            }
        }

        protected IOracleDatabase Database
        {
            get
            {
                return _database;
            }
        }

        /// <summary>
        /// Loaded on first access, which needs a connection. If loading throws, the field stays
        /// null and the next access tries again.
        /// </summary>
        protected PostLocationCollection PostLocations
        {
            get
            {
                if (_postLocations == null)
                    _postLocations = CreatePostLocations();
                return _postLocations;
            }
        }

        protected ConnectionParams ConnectionParams
        {
            get
            {
                return _connectionParams;
            }
        }

        protected virtual PostLocationCollection CreatePostLocations()
        {
            AssertConnectionInitialized();
            PostLocationCollection c = new PostLocationCollection();
            c.Load(Connection, this.FilterId);
            return c;
        }

        /// <summary>
        /// Checks the virtual name, then the physical name, then the connection, so the first
        /// problem found decides the exception.
        /// </summary>
        private void CheckOnCoding(string virtualPackage, string physicalPackage)
        {
            if (Safe.IsEmpty(virtualPackage))
                throw new ArgumentNullException("virtualPackage", "Не задано имя виртуального пакета");
            if (Safe.IsEmpty(physicalPackage))
                throw new ArgumentNullException("physicalPackage", "Не задано имя физического пакета");
            AssertConnectionInitialized();
        }

        protected virtual void AssertConnectionInitialized()
        {
            if (Database == null)
                throw new InvalidOperationException("Не вызван метод CreateDbaseConnection");
        }

        protected PostSessionParameterWrapper SessionParameters
        {
            get
            {
                return _sessionParameters;
            }
        }

        /// <summary>
        /// FindPhysicalPakages compares these case-insensitively with FileInfo.Extension, so each
        /// entry needs its leading dot to match. Override this to accept more than one extension.
        /// </summary>
        virtual protected string[] AvailablePackageExtensions(int targetId)
        {
            return new string[] { PhysicalPackageExtension(targetId) };
        }

        /// <summary>
        /// Puts the virtual package's file name, with the target's physical extension, into the
        /// target's output directory. For example, C:\data\From_Main\pkg01.SVP with output D:\out
        /// and extension .zip gives D:\out\pkg01.zip.
        /// </summary>
        protected string DefaultMakePhysicalPackageFileName(string virtualPackageName, int targetId)
        {
            if (Safe.IsEmpty(virtualPackageName))
                throw new ArgumentNullException("virtualPackageName", "Не задано имя виртуального пакета");

            PostLocationRecord postLocation = PostLocations[targetId];
            if (postLocation == null)
                throw new ArgumentException(String.Format("Идентификатор БД назначения {0} не найден в таблице SMPostLocations", targetId), "targetId");
            string outputPath = postLocation.OutputDirectory;
            return Path.Combine(outputPath, Path.ChangeExtension(Path.GetFileName(virtualPackageName), PhysicalPackageExtension(targetId)));
        }

        /// <summary>
        /// Served from the package cache, so repeated calls give the same list until
        /// ClearPackagesCache, even if files appear or vanish meanwhile.
        /// </summary>
        protected void DefaultGetPackagesNames(int sourceId, out string[] physicalPackages, out int packagesCount)
        {
            PostLocationRecord postLocation = PostLocations[sourceId];
            string physicalPackagePath = postLocation.InputDirectory;

            physicalPackages = FindPhysicalPakages(physicalPackagePath, AvailablePackageExtensions(sourceId));
            packagesCount = physicalPackages.Length;
        }

        /// <summary>
        /// Returns a folder under the CommonData session path, creating it if needed. It first
        /// tries From_ plus the location title. If that fails for any reason, such as a title that
        /// is not a valid folder name or an unknown source, it uses From_SMPost_Box_Number_ plus
        /// the id, so source 7 gives From_SMPost_Box_Number_7. Only a failure of that second folder
        /// is thrown, as a BaseException naming the base path.
        /// </summary>
        protected virtual string InputVirtualPackagePath(int sourceId)
        {
            string path = SessionParameters.GetString(PostSessionParameter.CommonData);

            string pathPost = string.Empty;
            try
            {
                pathPost = Path.Combine(path, "From_" + PostLocations[sourceId].Title);
                if (Directory.Exists(pathPost))
                    return pathPost;
                Directory.CreateDirectory(pathPost);
                return pathPost;
            }
            catch (Exception)
            {
            }

            try
            {
                pathPost = Path.Combine(path, String.Format("From_SMPost_Box_Number_{0}", sourceId));
                if (!Directory.Exists(pathPost))
                    Directory.CreateDirectory(pathPost);
            }
            catch (Exception x)
            {
                throw new BaseException(String.Format("Имя каталогов исходящих виртуальных пакетов «{0}» задано некорректно.", path), x);
            }
            return pathPost;
        }

        /// <summary>
        /// Wraps x as the inner exception of a BaseException whose Source is the name of the
        /// assembly holding this method, even when called on a subclass from another assembly.
        /// </summary>
        public virtual void LogEncodeException(string virtualPackage, string physicalPackage, ZentemexObject id, Exception x)
        {
            System.Reflection.Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // An empty ObjectType chooses the message without the object; callers here always pass
            // a new ZentemexObject.
            Exception ex = new BaseException(id.ObjectType.Length == 0 ?
                String.Format("Ошибка формирования физического пакета «{0}» из виртуального пакета «{1}»", physicalPackage, virtualPackage) : String.Format("Ошибка обработки объекта «{0} {1}», при формирования физического пакета «{2}» из виртуального пакета «{3}»",
                id.ObjectType, id.ObjectId, physicalPackage, virtualPackage), x);
            ex.Source = thisAssembly.GetName().Name;
            ServerErrorHandler.LogException(ex);
        }

        /// <summary>
        /// Works like LogEncodeException; the format indices reorder the arguments so the message
        /// names the virtual package before the physical one.
        /// </summary>
        public virtual void LogDecodeException(string physicalPackage, string virtualPackage, ZentemexObject id, Exception x)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            Exception ex = new BaseException(id.ObjectType.Length == 0 ?
                String.Format("Ошибка формирования виртуального пакета «{1}» из физического пакета «{0}»", physicalPackage, virtualPackage) :
                String.Format("Ошибка обработки объекта «{0} {1}», при формирования виртуального пакета «{3}» из физического пакета «{2}»",
                id.ObjectType, id.ObjectId, physicalPackage, virtualPackage), x);
            ex.Source = thisAssembly.GetName().Name;
            ServerErrorHandler.LogException(ex);
        }

        /// <summary>
        /// Runs two stored procedures on Connection in this order, the first given the process
        /// handle. _database must already be set, as CreateDbaseConnection does just before the
        /// call.
        /// </summary>
        private void NewZentemexSession(int processHandle)
        {
            using (OracleSafeCommand command = new OracleSafeCommand("Zentemex.Core.NewSession", Connection))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add("handle", OracleDbType.Decimal).Value = processHandle;
                OracleRunner.ExecuteNonQuery(command);
            }
            using (OracleSafeCommand command = new OracleSafeCommand("Zentemex.SMStartSMPostSession", Connection))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                OracleRunner.ExecuteNonQuery(command);
            }
        }

        virtual protected void DefaultClearPackagesCache()
        {
            _physicalPackagesCache = null;
        }

        /// <summary>
        /// Builds a key such as D:\in;.zip;.xml for path D:\in with extensions .zip and .xml, and
        /// returns the cached array for it when present, the same instance each time. Otherwise it
        /// collects each file whose extension matches any entry, ignoring case and adding each file
        /// once, then sorts the paths with FileNameComparer and caches them. The key itself
        /// compares with exact case. A missing directory throws from GetFiles, and nothing is
        /// cached.
        /// </summary>
        virtual protected string[] FindPhysicalPakages(string physicalPackagePath, string[] extensions)
        {
            string key = physicalPackagePath + ";" + string.Join(";", extensions);
            string[] res;
            if (_physicalPackagesCache == null)
                _physicalPackagesCache = new Dictionary<string, string[]>();
            else
                if (_physicalPackagesCache.TryGetValue(key, out res))
                    return res;

            FileInfo[] files;
            DirectoryInfo dirInfo = new DirectoryInfo(physicalPackagePath);
            files = dirInfo.GetFiles();
            StringCollection res1 = new StringCollection();
            for (int fileS = 0; fileS < files.Length; fileS++)
                for (int i = 0; i < extensions.Length; i++)
                {
                    if (String.Compare(files[fileS].Extension, extensions[i], true) == 0)
                    {
                        res1.Add(files[fileS].FullName);
                        break;
                    }
                }
            res = new string[res1.Count];
            res1.CopyTo(res, 0);
            Array.Sort(res, FileNameComparer.Instance);
            _physicalPackagesCache.Add(key, res);
            return res;
        }

        /// <summary>
        /// Deletes every file in the source's input directory, logging and skipping failures; a
        /// missing directory is a no-op.
        /// </summary>
        virtual protected void ClearInputFilesImpl(int sourceId)
        {
            string physicalPackagePath = PostLocations[sourceId].InputDirectory;
            if (!Directory.Exists(physicalPackagePath))
                return;
            string[] fileNames = Directory.GetFiles(physicalPackagePath);
            RemoveFiles(fileNames, physicalPackagePath, ignoreErrors: true);
        }
    }

    /// <summary>
    /// Coding types, with Unknown as the zero default.
    /// </summary>
    public enum FilterCodingType
    {
        Unknown,
        Copy,
        Zip,
        Cipher,
        ZipCipher
    } ;
}
