/*
 * Makes the application single-instance per user and lets later launches drive the first one. The
 * constructor tries to take a named mutex, and on non-Windows also probes the IPC socket. If
 * another process holds it, IsStarted becomes true, a proxy to that process's controller is
 * fetched, and ExecuteCommandLine forwards options and files to it. Otherwise this process keeps
 * the mutex and should call RegisterRemoteControler to publish its controller on an IPC server
 * channel. Dispose releases the mutex and unregisters the process-wide server channel.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
using System.Threading;
using Ralvovel.Utilities;

namespace Ralvovel.Remoting
{
    public class ApplicationProcess : Component
    {
        /// <summary>
        /// Object URI shared by the server registration and the client URL; both must use the same
        /// value or the proxy finds no object.
        /// </summary>
        private const string RemoteControlerUri = "controler";

        private Mutex mutex;
        private bool isStarted = false;
        private bool disposed = false;

        private IRemoteControler controler = null;
        /// <summary>
        /// Static, so there is at most one server channel per process no matter how many instances
        /// are created.
        /// </summary>
        static private IChannel serverChannel = null;
        private string id;

        public ApplicationProcess()
        {
            this.id = GetID();
            this.mutex = new Mutex(false, this.id);
            // WaitOne with a zero timeout returns at once; false means another process owns the
            // mutex. When it returns true this instance now owns the mutex until Dispose.
            this.isStarted = !this.mutex.WaitOne(0, false) || IsListened(this.id);
            if (this.isStarted)
            {
                this.controler = GetRemoteControler();
                // A client never owns the mutex, so it only closes the handle here, and Dispose
                // skips the release.
                this.mutex.Close();
            }
        }
        private IRemoteControler GetRemoteControler()
        {
            if (this.isStarted == false)
            {
                throw new InvalidOperationException();
            }
            IpcClientChannel channel = new IpcClientChannel();
            ChannelServices.RegisterChannel(channel, IsWindows);
            return (IRemoteControler)Activator.GetObject(typeof(IRemoteControler), "ipc://" + this.id + "/" + RemoteControlerUri);
        }
        public void RegisterRemoteControler<T>() where T : IRemoteControler
        {
            // Throws if this process already registered a channel or if another instance is
            // running and this one is a client.
            if (serverChannel == null && this.isStarted == false)
            {
                BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
                // Low limits which types the formatter will deserialize from incoming calls.
                provider.TypeFilterLevel = TypeFilterLevel.Low;
                IDictionary properties = new Hashtable();
                properties["name"] = "ipc";
                properties["portName"] = this.id;
                // Restricts connections to the current Windows account.
                properties["authorizedGroup"] = GetCurrentUserName();
                // Stops a second process from opening a port with the same name.
                properties["exclusiveAddressUse"] = true;
                serverChannel = new IpcServerChannel(properties, provider);
                ChannelServices.RegisterChannel(serverChannel, IsWindows);
                // Singleton means one T instance serves every call from every client.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(T), RemoteControlerUri, WellKnownObjectMode.Singleton);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }
        // Mono's IPC channels are unix sockets, which are not securable, and its named mutex is private
        // to the process: a running instance is found by connecting to the socket it listens on.
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        public static bool IsListened(string portName)
        {
            if (IsWindows)
            {
                return false;
            }
            // The Mono type is loaded by name, so Mono.Posix is only needed when this non-Windows
            // branch runs.
            Type endPoint = Type.GetType("Mono.Unix.UnixEndPoint, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            using (Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            {
                try
                {
                    // The socket file sits in the temp directory under the port name, for example
                    // "/tmp/RalvovelOnDebugAtbob".
                    socket.Connect((EndPoint)Activator.CreateInstance(endPoint, Path.Combine(Path.GetTempPath(), portName)));
                    return true;
                }
                catch (SocketException)
                {
                    // A refused connection or a missing socket file both mean no instance is
                    // listening.
                    return false;
                }
            }
        }
        private static string GetCurrentUserName()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return identity.Name;
            }
        }
        public static string GetID()
        {
            // Depends only on the user name, so each user gets their own instance; the same string
            // names the mutex, the IPC port and the socket.
            return "RalvovelOnDebugAt" + Environment.UserName;
        }
        /// <summary>
        /// Requires a client instance, because controler is set only when IsStarted is true. "exit"
        /// wins over "kill", which wins over everything else. Otherwise the main form is shown or
        /// hidden, an action runs, and then any files are handled.
        /// </summary>
        public void ExecuteCommandLine(CommandLine commandLine)
        {
            IRemoteControler controler = this.controler;
            if (commandLine.Options.ContainsKey("exit"))
            {
                controler.Exit();
            }
            else if (commandLine.Options.ContainsKey("kill"))
            {
                controler.Kill();
            }
            else
            {
                if (commandLine.Options.ContainsKey("hide"))
                {
                    controler.HideMainForm();
                }
                else
                {
                    controler.ShowMainForm();
                    controler.ActivateMainForm();
                }
                if (commandLine.Options.ContainsKey("action"))
                {
                    controler.DoAction(commandLine.Options["action"]);
                }
                if (commandLine.Files.Length > 0)
                {
                    if (commandLine.Options.ContainsKey("cd"))
                    {
                        ChangeDirectoryMode mode;
                        // Any value other than "rl", "lr" or "ia" falls back to
                        // ActiveFollowedByInactive.
                        switch (commandLine.Options["cd"])
                        {
                            case "rl":
                                mode = ChangeDirectoryMode.RightFollowedByLeft;
                                break;
                            case "lr":
                                mode = ChangeDirectoryMode.LeftFollowedByRight;
                                break;
                            case "ia":
                                mode = ChangeDirectoryMode.InactiveFollowedByActive;
                                break;
                            default:
                                mode = ChangeDirectoryMode.ActiveFollowedByInactive;
                                break;
                        }

                        controler.ChangeDirectory(mode, commandLine.Files);
                    }
                    else
                    {
                        if (commandLine.Options.ContainsKey("fopen")
                            && commandLine.Options["fopen"] == "pair")
                        {
                            // Files are taken two at a time, one window per pair. With three files
                            // this opens (f0, f1) and then f2 alone.
                            for (int i = 0; i < commandLine.Files.Length; i += 2)
                            {
                                if (commandLine.Files.Length > i + 1)
                                {
                                    controler.OpenFilerWindow(
                                        commandLine.Files[i],
                                        commandLine.Files[i + 1]
                                    );
                                }
                                else
                                {
                                    controler.OpenFilerWindow(
                                        commandLine.Files[i]
                                    );
                                }
                            }
                        }
                        else
                        {
                            foreach (string file in commandLine.Files)
                            {
                                controler.OpenFilerWindow(file);
                            }
                        }
                    }
                }
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && !this.disposed)
            {
                // Only the instance that owns the mutex releases it. A mutex must be released on
                // the thread that acquired it.
                if (this.isStarted == false)
                {
                    this.mutex.ReleaseMutex();
                    this.mutex.Close();
                }
                // serverChannel is static, so disposing any instance unregisters the channel for
                // the whole process.
                if (serverChannel != null)
                {
                    ChannelServices.UnregisterChannel(serverChannel);
                }
                disposed = true;
            }
        }
        /// <summary>
        /// True means another instance was already running and this one acts as a client.
        /// </summary>
        public bool IsStarted
        {
            get
            {
                return isStarted;
            }
        }
        public IRemoteControler RemoteControler
        {
            get
            {
                return controler;
            }
        }
    }
}
