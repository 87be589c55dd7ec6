/*
 * Resolves assemblies the runtime cannot find: it first returns an already loaded assembly with
 * the same simple name and culture, then loads one from a manifest resource of the executing
 * assembly, inflating Deflate data when the resource name ends in ".compressed". Attach subscribes
 * ResolveAssembly to the current AppDomain's AssemblyResolve event once. The static constructor
 * fills a map from lowercase assembly name to resource name, and the symbol map stays empty in
 * this code. Requested names that find no resource are recorded under a lock, so later requests
 * for the same full name return null at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

// ReSharper disable once CheckNamespace
namespace Costura 
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can be raised on several threads at the same
        /// time.
        /// </summary>
        private static object nullCacheLock;
        /// <summary>
        /// Keyed by the full requested name (e.Name); only whether a key is present is checked.
        /// </summary>
        private static Dictionary<string, bool> nullCache;

        /// <summary>
        /// Both maps use the same key: the lowercase name, prefixed with the culture name for
        /// satellite assemblies.
        /// </summary>
        private static Dictionary<string, string> assemblyNames, symbolNames;
        
        static AssemblyLoader()
        {
            nullCacheLock = new object();
		    nullCache = new Dictionary<string, bool>();

            assemblyNames = new Dictionary<string, string>();
            symbolNames = new Dictionary<string, string>();

            assemblyNames.Add("zalretec.formulator.logic", "costura.zalretec.formulator.logic.dll.compressed");
            assemblyNames.Add("zalretec.loader", "costura.zalretec.loader.dll.compressed");
            assemblyNames.Add("api.lll", "costura.api.lll.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
        }
        
        /// <summary>
        /// A null culture becomes "", which matches the empty Name of a neutral culture, so both
        /// count as the same culture.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Version and public key token are ignored, so any loaded assembly with this name and
        /// culture satisfies the request.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                if (String.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase)
                    &&
                    String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase)
                    )
                {
                    return assembly;
                }
            }

            return null;
        }
        
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            // Read returns 0 only at end of stream; a short read writes only the bytes it got.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        private static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            // GetManifestResourceStream returns null for a missing resource name.
            if (fullName.EndsWith(".compressed"))
            {
                using (var gzipStream = executingAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(gzipStream, CompressionMode.Decompress))
                {
                    var memoryStream = new MemoryStream();
                    CopyTo(deflateStream, memoryStream);
                    // Rewind so the caller reads from the start; the using blocks dispose the
                    // resource and deflate streams but not the returned MemoryStream.
                    memoryStream.Position = 0;

                    return memoryStream;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the name has no map entry, which callers treat as "not embedded".
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            // Sizes the buffer from Length, so the stream must report its length.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Keys are lowercase and culture-prefixed for satellite assemblies, e.g. "de" and
            // "Zalretec.Loader" give "de.zalretec.loader".
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }

            byte[] assemblyBytes;

            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                // A null result lets ResolveAssembly record the miss in nullCache.
                if (stream == null) return null;

                assemblyBytes = ReadStream(stream);
            }

            // Symbols are looked up under the same key and loaded together with the assembly
            // bytes.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolBytes = ReadStream(stream);
                    return Assembly.Load(assemblyBytes, symbolBytes);
                }
            }

            return Assembly.Load(assemblyBytes);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // The lock is released before parsing and loading, so only the cache check and
                // update are serialized.
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            var existing = ReadExistingAssembly(requestedAssemblyName);

            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // The miss is recorded before the Retargetable fallback, so later requests for
                    // this name return null even if that fallback loads something.
                    nullCache[e.Name] = true;
                }

                // For a Retargetable reference, the parsed name goes to Assembly.Load so the
                // runtime binds it normally.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        /// <summary>
        /// 0 before Attach first runs, 1 afterwards.
        /// </summary>
        private static int isAttached;

        public static void Attach()
        {
            // Only the first caller swaps out a 0, so repeated or concurrent calls subscribe the
            // handler just once.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}

internal class ProcessedByFody
{
    internal const string FodyVersion = "5.0.0.0";
    internal const string Costura = "4.0.0.0";
}
