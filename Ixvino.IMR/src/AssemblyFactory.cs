/*
 * Loads plugin assemblies by file name from a given folder and keeps each loaded Assembly in a
 * static dictionary, so repeat requests skip loading. GetAssembly checks that cache first.
 * Otherwise it builds an AssemblyLoader for the folder and stores the result together with its
 * loader. Unload disposes any held streams and drops the whole cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.Loader;

namespace Ixvino.IMR
{
    public class AssemblyFactory
    {
        private static Dictionary<string, AssemblyStream> dic;

        public static Assembly GetAssembly(string filename, string runtimepath, bool isTemporary = false)
        {
            if (dic == null)
                dic = new Dictionary<string, AssemblyStream>();

            // The cache key is the file name alone, so a later call with the same name but another
            // runtimepath returns the first assembly.
            if (dic.ContainsKey(filename))
            {
                return dic[filename].Assembly;
            }

            Assembly assembly;



            Console.WriteLine("NETCOREAPP2_1");

            Console.WriteLine("runtimepath=" + runtimepath);

            Console.WriteLine("filename=" + filename);

            var loader = new AssemblyLoader(runtimepath);

            assembly = loader.LoadFromFile(filename);

            if (assembly != null)
                dic[filename] = new AssemblyStream { Assembly = assembly, AssemblyLoader = loader };

            return assembly;
        }


        /// <summary>
        /// 释放所有流
        /// </summary>
        public static void Unload()
        {
            if (dic == null)
                return;
            foreach (KeyValuePair<string, AssemblyStream> item in dic)
            {
                item.Value.Stream?.Dispose();
            }

            dic.Clear();
            dic = null;
        }
    }
    public class AssemblyStream
    {
        public AssemblyLoader AssemblyLoader { get; set; }

        public Assembly Assembly { get; set; }
        public Stream Stream { get; set; }
    }
    public class AssemblyLoader 
    {
        private string folderPath;
        public AssemblyLoader(string folderPath)
        {
            this.folderPath = folderPath;
        }
        public Assembly LoadFromFile(string filename)
        {
            var assemblyPath = Path.Combine(folderPath, filename);
            // Assembly.LoadFrom throws if the combined path doesn't exist, so GetAssembly gets an
            // exception rather than null.
            return Assembly.LoadFrom(assemblyPath);
        }
    }
}
