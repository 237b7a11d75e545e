using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;

namespace RPA.Sap.Examples
{
    /// <summary>
    /// `SapCall METHOD ARG...`: does the robot's part, calling that SapUiControl method through the proxy and
    /// printing its result as JSON. A window handle is a number; any other argument is JSON, or plain text
    /// where a string is wanted.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            MethodInfo method = typeof(SapUiControl).GetMethod(args[0]);
            object[] values = method.GetParameters()
                .Select((p, i) => i + 1 < args.Length ? Convert(args[i + 1], p.ParameterType) : p.DefaultValue)
                .ToArray();
            try
            {
                object result = method.Invoke(SapUiControl.Instance, values);
                Console.WriteLine(JsonConvert.SerializeObject(result));
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException.Message);
                return 1;
            }
        }

        private static object Convert(string text, Type type)
        {
            if (type == typeof(IntPtr))
            {
                return new IntPtr(long.Parse(text));
            }
            return type == typeof(string) ? text : JToken.Parse(text).ToObject(type);
        }
    }
}
