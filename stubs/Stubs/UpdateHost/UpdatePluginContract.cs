// Stand-in for the outside update host's plug-in contract (Torritix.Asimov, .Update, .Update.Custom):
// the types and members that 005's DUPluginAdapter and UpdateHelper use, plus the getters the host
// stand-in (stubs/UpdateHost) reads. Plain data holders; the host does the work.
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Asimov
{
    public enum HashAlgorithmName { MD5 }

    /// <summary>Expected digest of a downloaded file; the host checks the file against it.</summary>
    public class Hash
    {
        public Hash(HashAlgorithmName algorithm, byte[] value) { Algorithm = algorithm; Value = value; }
        public HashAlgorithmName Algorithm { get; private set; }
        public byte[] Value { get; private set; }
    }

    public enum ComponentType { Application }
    public enum Category { Application }
    public enum Criticality { Critical }
}

namespace Torritix.Asimov.Update
{
    using Torritix.Asimov;

    public class WebCredential
    {
        public WebCredential(string userName, string password) { UserName = userName; Password = password; }
        public string UserName { get; private set; }
        public string Password { get; private set; }
    }

    /// <summary>What a request is part of; the host stand-in does not use it.</summary>
    public class ComponentRequestMetadata
    {
        public ComponentRequestMetadata(string id, DateTime releaseDate, Version version, string name, long size,
            ComponentType componentType, Category category, Criticality criticality, string displayName, string description)
        {
        }
    }

    public class RequestItemInfo
    {
        public RequestItemInfo(Uri uri, string filePathName, WebCredential credential, Hash hash, ComponentRequestMetadata metadata)
        {
            Uri = uri;
            FilePathName = filePathName;
            Credential = credential;
            Hash = hash;
            UniqueID = Guid.NewGuid();
        }
        public Uri Uri { get; private set; }
        public string FilePathName { get; private set; }
        public WebCredential Credential { get; private set; }
        public Hash Hash { get; private set; }
        public Guid UniqueID { get; private set; }
    }

    public class RequestInfo
    {
        public RequestInfo(ReadOnlyCollection<RequestItemInfo> requestItemList, WebCredential credential)
        {
            RequestItemList = requestItemList;
            Credential = credential;
        }
        public ReadOnlyCollection<RequestItemInfo> RequestItemList { get; private set; }
        public WebCredential Credential { get; private set; }
    }

    public enum ResponseState { Completed, Failed }

    public class ResponseItemInfo
    {
        public ResponseItemInfo(RequestItemInfo request, ResponseState state)
        {
            FilePathName = request.FilePathName;
            UniqueID = request.UniqueID;
            State = state;
        }
        public string FilePathName { get; private set; }
        public ResponseState State { get; private set; }
        public Guid UniqueID { get; private set; }
    }

    public class ResponseInfo
    {
        public ResponseInfo(ReadOnlyCollection<ResponseItemInfo> responseItemList) { ResponseItemList = responseItemList; }
        public ReadOnlyCollection<ResponseItemInfo> ResponseItemList { get; private set; }
    }

    public class RequestProgressInfo
    {
        public RequestProgressInfo(RequestItemInfo requestItemInfo, int current, int total)
        {
            RequestItemInfo = requestItemInfo;
            Current = current;
            Total = total;
        }
        public RequestItemInfo RequestItemInfo { get; private set; }
        public int Current { get; private set; }
        public int Total { get; private set; }
    }

    public class UpdateProgressInfo { }

    public enum UpdateState { Completed, Canceled, Failed }

    public class UpdateItemInfo
    {
        public UpdateItemInfo(Guid pluginID, UpdateState state, string name, Version version, string status, string logPath)
        {
            State = state;
            Name = name;
            Version = version;
            Status = status;
            LogPath = logPath;
        }
        public UpdateState State { get; private set; }
        public string Name { get; private set; }
        public Version Version { get; private set; }
        public string Status { get; private set; }
        public string LogPath { get; private set; }
    }

    public class UpdateInfo
    {
        public UpdateInfo(bool restartRequired, ReadOnlyCollection<UpdateItemInfo> items)
        {
            RestartRequired = restartRequired;
            Items = items;
        }
        public bool RestartRequired { get; private set; }
        public ReadOnlyCollection<UpdateItemInfo> Items { get; private set; }
    }
}

namespace Torritix.Asimov.Update.Custom
{
    using Torritix.Asimov.Update;

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(ResponseItemInfo responseItemInfo) { ResponseItemInfo = responseItemInfo; }
        public ResponseItemInfo ResponseItemInfo { get; private set; }
    }

    public delegate void StateChangedEventHandler(object sender, StateChangedEventArgs e);

    /// <summary>What the host hands to a plug-in: where downloads go, and download state events.</summary>
    public interface IUpdatePluginContext
    {
        string DownloadPath { get; }
        event StateChangedEventHandler StateChanged;
    }

    public interface IUpdatePlugin
    {
        string DisplayName { get; }
        Guid UniqueID { get; }
        Task<bool> InitializeAsync(IUpdatePluginContext host, CancellationToken cancellationToken);
        Task<RequestInfo> GetManifestInfoAsync(IProgress<RequestProgressInfo> progress, CancellationToken cancellationToken);
        Task<RequestInfo> GetFileInfoAsync(ResponseInfo manifestInfo, IProgress<RequestProgressInfo> progress, CancellationToken cancellationToken);
        Task<UpdateInfo> UpdateAsync(ResponseInfo fileInfo, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken);
        Task CleanupAsync(CancellationToken cancellationToken);
    }
}
