using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace IxtaVik
{
    public static class TzUtils
    {
        // Bounded, so that an instance that hangs while it holds the mutex does not stall the
        // others for good.
        private const int _mutexTimeout = 3000;

        private static readonly ConcurrentDictionary<Guid, Mutex> _mutexes = new ConcurrentDictionary<Guid, Mutex>();

        /// <summary>
        /// Takes the named mutex that all running instances share. Returns its id, or Guid.Empty
        /// when it could not be had in time.
        /// </summary>
        public static Guid SetMutexLock(Guid mutexId)
        {
            // Global makes the name reach instances started from other sessions too.
            Mutex mutex = _mutexes.GetOrAdd(mutexId, id => new Mutex(false, "Global\\" + id.ToString("B")));
            try
            {
                return mutex.WaitOne(_mutexTimeout) ? mutexId : Guid.Empty;
            }
            catch (AbandonedMutexException)
            {
                // An instance that died while holding the mutex hands it on to this thread.
                return mutexId;
            }
        }

        public static void ReleaseMutexLock(Guid mutexId)
        {
            if (_mutexes.TryGetValue(mutexId, out Mutex mutex))
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// The file version of the IxtaVik assembly, which stamps the language files it writes.
        /// </summary>
        public static string GetFileVersion()
        {
            return typeof(TzUtils).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
        }

        public static bool FilesAreEqual(string path1, string path2)
        {
            return File.ReadAllBytes(path1).SequenceEqual(File.ReadAllBytes(path2));
        }

        /// <summary>
        /// A missing file is not an error. With throwErrors false, failures are swallowed, as
        /// finally blocks need.
        /// </summary>
        public static void DeleteFile(string path, bool throwErrors = true)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch when (!throwErrors)
            {
            }
        }

        public static void CreateDirectory(string path, bool throwErrors)
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch when (!throwErrors)
            {
            }
        }
    }
}
