// Small working replacement for Microsoft.Xna.Framework.Storage (XNA 4.0), which MonoGame does
// not have. The selector gives a device on a folder: the environment variable XNA_STORAGE_ROOT
// names it, else it lies under the user's local application data. A container is a subfolder of
// it and its files are real files.
using System;
using System.IO;
using System.Threading;

namespace Microsoft.Xna.Framework.Storage
{
    /// <summary>An IAsyncResult that is already complete and carries the call's result.</summary>
    class CompletedResult : IAsyncResult
    {
        public readonly object Result;
        readonly ManualResetEvent handle = new ManualResetEvent(true);

        public CompletedResult(object result, object state, AsyncCallback callback)
        {
            Result = result;
            AsyncState = state;
            if (callback != null)
            {
                callback(this);
            }
        }

        public object AsyncState { get; }
        public WaitHandle AsyncWaitHandle { get { return handle; } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }
    }

    public sealed class StorageDevice
    {
        readonly string rootPath;

        StorageDevice(string root)
        {
            rootPath = root;
        }

        /// <summary>The folder the selector's device stands on.</summary>
        public static string RootPath
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("XNA_STORAGE_ROOT");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XnaStorage");
                }
                return root;
            }
        }

        public bool IsConnected
        {
            get
            {
                try
                {
                    Directory.CreateDirectory(rootPath);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public static IAsyncResult BeginShowSelector(AsyncCallback callback, object state)
        {
            return new CompletedResult(new StorageDevice(RootPath), state, callback);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return (StorageDevice)((CompletedResult)result).Result;
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            string folder = Path.Combine(rootPath, displayName);
            Directory.CreateDirectory(folder);
            return new CompletedResult(new StorageContainer(folder), state, callback);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return (StorageContainer)((CompletedResult)result).Result;
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        readonly string folder;

        internal StorageContainer(string path)
        {
            folder = path;
        }

        bool IsDisposed;

        string PathOf(string file)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(StorageContainer));
            }
            return Path.Combine(folder, file);
        }

        public bool FileExists(string file)
        {
            return File.Exists(PathOf(file));
        }

        public Stream OpenFile(string file, FileMode mode)
        {
            return File.Open(PathOf(file), mode);
        }

        public Stream CreateFile(string file)
        {
            return File.Create(PathOf(file));
        }

        /// <summary>Files are written through at once; disposing only closes the container.</summary>
        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
