// Stand-in for the outside update host that loads the update plug-in (005 PrisaRix). It serves a backend
// folder over a loopback HttpListener on a free port and points the plug-in there through the plug-in's
// own debug backend setting (BackendSelector=devlocal, BackendBaseURL; read by debug builds only). Then,
// as a host does, it loads the plug-in assembly by path, creates its IUpdatePlugin class (non-public)
// and drives the lifecycle: InitializeAsync, GetManifestInfoAsync, download, GetFileInfoAsync, download,
// UpdateAsync, CleanupAsync. Each download is checked against the hash the plug-in gives.
// Usage: UpdateHost.exe <plug-in dll> <backend folder> <download folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using Torritix.Asimov.Update;
using Torritix.Asimov.Update.Custom;

namespace UpdateHost
{
    class HostContext : IUpdatePluginContext
    {
        public HostContext(string downloadPath) { DownloadPath = downloadPath; }
        public string DownloadPath { get; private set; }
        public event StateChangedEventHandler StateChanged;
        public void Raise(ResponseItemInfo item) { StateChanged?.Invoke(this, new StateChangedEventArgs(item)); }
    }

    static class Program
    {
        private const string PluginDebugKey = @"SOFTWARE\TORRITIX\SARemediation\Plugin\Debug";

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: UpdateHost.exe <plug-in dll> <backend folder> <download folder>");
                return 2;
            }
            string baseUrl = Serve(Path.GetFullPath(args[1]));
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(PluginDebugKey))
            {
                key.SetValue("BackendSelector", "devlocal");
                key.SetValue("BackendBaseURL", baseUrl);
            }
            Console.WriteLine("backend " + args[1] + " served at " + baseUrl);

            Type type = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetTypes()
                .First(t => typeof(IUpdatePlugin).IsAssignableFrom(t) && !t.IsAbstract);
            IUpdatePlugin plugin = (IUpdatePlugin)Activator.CreateInstance(type, nonPublic: true);
            HostContext context = new HostContext(Path.GetFullPath(args[2]));
            CancellationToken none = CancellationToken.None;
            Console.WriteLine("plug-in class " + type.FullName + " created");

            bool initialized = plugin.InitializeAsync(context, none).Result;
            Console.WriteLine("InitializeAsync: " + initialized);
            if (initialized)
            {
                RequestInfo manifests = plugin.GetManifestInfoAsync(null, none).Result;
                Console.WriteLine("GetManifestInfoAsync: " + Describe(manifests));
                if (manifests != null)
                {
                    RequestInfo files = plugin.GetFileInfoAsync(Download(manifests, context), null, none).Result;
                    Console.WriteLine("GetFileInfoAsync: " + Describe(files));
                    if (files != null)
                    {
                        UpdateInfo update = plugin.UpdateAsync(Download(files, context), null, none).Result;
                        Console.WriteLine("UpdateAsync: " + (update == null ? "no result"
                            : "restart required " + update.RestartRequired + ", " + update.Items.Count + " item(s)"));
                        foreach (UpdateItemInfo item in update?.Items ?? Enumerable.Empty<UpdateItemInfo>())
                        {
                            Console.WriteLine("  " + item.State + ": " + item.Name + " " + item.Version + ", status " + item.Status + ", log " + item.LogPath);
                        }
                    }
                }
            }
            plugin.CleanupAsync(none).Wait();
            Console.WriteLine("CleanupAsync: done");
            return 0;
        }

        private static string Describe(RequestInfo request)
        {
            return request == null ? "nothing to fetch" : request.RequestItemList.Count + " file(s) requested";
        }

        /// <summary>Fetches each requested file to its path, checks its hash, and reports the states.</summary>
        private static ResponseInfo Download(RequestInfo request, HostContext context)
        {
            List<ResponseItemInfo> responses = new List<ResponseItemInfo>();
            foreach (RequestItemInfo item in request.RequestItemList)
            {
                string outcome;
                ResponseState state = ResponseState.Failed;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.FilePathName));
                    using (WebClient client = new WebClient())
                    {
                        WebCredential credential = item.Credential ?? request.Credential;
                        if (credential != null)
                        {
                            client.Credentials = new NetworkCredential(credential.UserName, credential.Password);
                        }
                        client.DownloadFile(item.Uri, item.FilePathName);
                    }
                    outcome = "no hash given";
                    state = ResponseState.Completed;
                    if (item.Hash != null)
                    {
                        byte[] digest;
                        using (HashAlgorithm algorithm = HashAlgorithm.Create(item.Hash.Algorithm.ToString()))
                        using (FileStream file = File.OpenRead(item.FilePathName))
                        {
                            digest = algorithm.ComputeHash(file);
                        }
                        bool matched = digest.SequenceEqual(item.Hash.Value);
                        outcome = item.Hash.Algorithm + (matched ? " matches" : " MISMATCH, file discarded");
                        if (!matched)
                        {
                            File.Delete(item.FilePathName);
                            state = ResponseState.Failed;
                        }
                    }
                }
                catch (WebException e)
                {
                    outcome = e.Message;
                }
                ResponseItemInfo response = new ResponseItemInfo(item, state);
                context.Raise(response);
                responses.Add(response);
                Console.WriteLine("  " + state + ": " + item.Uri.AbsolutePath + " (" + outcome + ")");
            }
            return new ResponseInfo(responses.AsReadOnly());
        }

        /// <summary>Serves the folder's files at a loopback URL on a free port; returns that URL.</summary>
        private static string Serve(string folder)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string baseUrl = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext request = listener.GetContext();
                    string file = Path.Combine(folder, Uri.UnescapeDataString(request.Request.Url.AbsolutePath).TrimStart('/'));
                    if (File.Exists(file))
                    {
                        byte[] body = File.ReadAllBytes(file);
                        request.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        request.Response.StatusCode = 404;
                    }
                    request.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return baseUrl;
        }
    }
}
