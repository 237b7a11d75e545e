using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPA.Common.Library.Objects;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;

namespace RPA.Common.Library.SystemExt
{
    /// <summary>
    /// Calls a method of a singleton in another process over a named pipe. Each call is one connection:
    /// the caller writes one line of JSON (type, method, arguments) and reads one line back (result or error).
    /// </summary>
    public class SimplePipeRpc
    {
        /// <summary>
        /// The pipe's name, the same on both sides.
        /// </summary>
        public string PipeName { get; set; } = "RPA.Sap.Proxy";

        /// <summary>
        /// How long a call waits for the server to take it, in milliseconds.
        /// </summary>
        public int ConnectTimeout { get; set; } = 5000;

        /// <summary>
        /// Runs the method of Singleton&lt;T&gt;.Instance in the server's process.
        /// </summary>
        /// <typeparam name="T">The type whose single instance runs the method.</typeparam>
        /// <param name="method">The method's name.</param>
        /// <param name="args">Its arguments, in the order of its parameters.</param>
        /// <returns>The result converted to the method's return type; null for void.</returns>
        public object Invoke<T>(string method, params object[] args)
        {
            JObject request = new JObject();
            request["type"] = typeof(T).AssemblyQualifiedName;
            request["method"] = method;
            request["args"] = new JArray(args.Select(a => a == null ? JValue.CreateNull() : JToken.FromObject(a)));

            JObject response;
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
            {
                pipe.Connect(ConnectTimeout);
                new StreamWriter(pipe) { AutoFlush = true }.WriteLine(request.ToString(Formatting.None));
                response = JObject.Parse(new StreamReader(pipe).ReadLine());
            }

            if (response.ContainsKey("error"))
            {
                throw new Exception((string)response["error"]);
            }
            Type returnType = typeof(T).GetMethod(method).ReturnType;
            JToken result = response["result"];
            return returnType == typeof(void) || result.Type == JTokenType.Null ? null : result.ToObject(returnType);
        }

        /// <summary>
        /// Serves calls on the pipe, one at a time, until the process ends.
        /// </summary>
        public void Serve()
        {
            NamedPipeServerStream Listen() => new NamedPipeServerStream(PipeName, PipeDirection.InOut, 2);

            NamedPipeServerStream pipe = Listen();
            while (true)
            {
                pipe.WaitForConnection();
                // The next instance listens before this one closes, so that a caller who comes meanwhile
                // waits for it rather than finding the pipe gone.
                NamedPipeServerStream next = Listen();
                using (pipe)
                {
                    JObject request = JObject.Parse(new StreamReader(pipe).ReadLine());
                    new StreamWriter(pipe) { AutoFlush = true }.WriteLine(Answer(request).ToString(Formatting.None));
                }
                pipe = next;
            }
        }

        /// <summary>
        /// Runs one call: the answer holds its result, or the error that it raised.
        /// </summary>
        private static JObject Answer(JObject request)
        {
            JObject response = new JObject();
            try
            {
                Type type = Type.GetType((string)request["type"], true);
                object target = typeof(Singleton<>).MakeGenericType(type).GetProperty("Instance").GetValue(null);
                MethodInfo method = type.GetMethod((string)request["method"]);
                JArray args = (JArray)request["args"];
                // The window handle travels as an int.
                object[] values = method.GetParameters()
                    .Select((p, i) => p.ParameterType == typeof(IntPtr) ? new IntPtr((int)args[i]) : args[i].ToObject(p.ParameterType))
                    .ToArray();
                object result = method.Invoke(target, values);
                response["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result);
            }
            catch (Exception e)
            {
                // The error that the call itself raised, not reflection's wrappers around it.
                Exception cause = e;
                while (cause is TargetInvocationException)
                {
                    cause = cause.InnerException;
                }
                response["error"] = $"{cause.GetType().FullName}: {cause.Message}";
            }
            return response;
        }
    }
}
