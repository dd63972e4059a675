/*
 * A command-line entry that runs a public method of the assembly holding ZmHash. It finds the type
 * by its simple name and picks the first method with that name and as many parameters as there are
 * arguments. It then converts each argument to its parameter type, invokes the method and prints
 * the result. A failed lookup or an unsupported parameter type prints to stderr and exits with 1,
 * and a completed call exits with 0.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using com.jalvanix.zmrunlib.appcom.common.framework;
using com.jalvanix.zmrunlib.appcom.common.util;

namespace example
{
    /// <summary>
    /// Does the part of the host that loads the plug-ins: CLASS METHOD [ARG...] finds the public
    /// class by its simple name, calls the method with the arguments converted to its parameter
    /// types and prints the result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                return Refuse("usage: CLASS METHOD [ARG...]");
            }
            // Only exported types are searched, and if two namespaces hold the same simple name,
            // the first one listed wins.
            Type type = typeof(ZmHash).Assembly.GetExportedTypes().FirstOrDefault(t => t.Name == args[0]);
            if (type == null)
            {
                return Refuse("class " + args[0] + " is not found");
            }
            string[] values = args.Skip(2).ToArray();
            // Overloads are told apart only by parameter count, and optional parameters still
            // count, so ZmReturnMsg OkMsg with no argument is refused.
            MethodInfo method = type.GetMethods().FirstOrDefault(
                m => m.Name == args[1] && m.GetParameters().Length == values.Length);
            if (method == null)
            {
                return Refuse("method " + args[1] + " with " + values.Length + " arguments is not found in " + args[0]);
            }
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                Type paramType = parameters[i].ParameterType;
                if (paramType == typeof(string))
                {
                    arguments[i] = values[i];
                }
                else if (paramType == typeof(int))
                {
                    // Text that is not a number makes int.Parse throw, so the program ends with an
                    // exception instead of exit code 1.
                    arguments[i] = int.Parse(values[i]);
                }
                else if (paramType == typeof(byte[]))
                {
                    arguments[i] = Encoding.UTF8.GetBytes(values[i]);
                }
                else if (paramType == typeof(ZmHash))
                {
                    // The argument is JSON text, for example {"a":1}.
                    arguments[i] = values[i].JsonToHash();
                }
                else
                {
                    return Refuse("parameter " + parameters[i].Name + " of type " + paramType.Name + " is not supported");
                }
            }
            // An abstract type, or one without a public parameterless constructor, makes Activator
            // throw for an instance method.
            object target = method.IsStatic ? null : Activator.CreateInstance(type);
            // An exception thrown by the method arrives wrapped in a TargetInvocationException.
            object result = method.Invoke(target, arguments);
            // A ZmHash result, including subclasses, prints as JSON, so ZmReturnMsg OkMsg hi
            // prints {"status":"ok","msg":"hi"}. Other results print through ToString, and null
            // prints nothing.
            if (result is ZmHash hash)
            {
                Console.WriteLine(hash.HashToJson());
            }
            else if (result != null)
            {
                Console.WriteLine(result);
            }
            return 0;
        }

        /// <summary>
        /// Writes the message to stderr and gives exit code 1 for Main to return.
        /// </summary>
        private static int Refuse(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
