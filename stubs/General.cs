// Stand-in for the application server's General agent: runs a business method by its assembly, type and name.
using System;
using System.Reflection;

namespace Torvoza.General.Agent
{
    public static class General
    {
        /// <summary>
        /// Runs the public static method methodName of typeName in assemblyName with args and returns its result.
        /// </summary>
        public static object InvokeMember(string assemblyName, string typeName, string methodName, object[] args)
        {
            Type type = Assembly.Load(assemblyName).GetType(typeName, true);
            MethodInfo method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
            if (method == null)
            {
                throw new MissingMethodException(typeName, methodName);
            }
            return method.Invoke(null, args);
        }
    }
}
