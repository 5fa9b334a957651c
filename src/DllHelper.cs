using System;
using System.IO;
using System.Reflection;

namespace IxtaVik
{
    public static class DllHelper
    {
        /// <summary>
        /// Loads an assembly that ships in the program's folder and calls one of its static
        /// methods, so that library need not be referenced at build time.
        /// </summary>
        public static object Invoke(string dllName, string nameSpace, string className, string methodName, object[] args)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, dllName));
            Type type = assembly.GetType(nameSpace + "." + className, true);
            return type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }
    }
}
