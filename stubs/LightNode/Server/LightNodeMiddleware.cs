// Stand-in for LightNode's OWIN middleware (LightNode.Server; app.UseLightNode(options, assemblies)),
// written from the project's contracts and Startup classes. A request path /{Contract}/{Operation}
// (optionally ending in .{formatter Ext}) runs the public instance method {Operation} of the public
// LightNodeContract subclass {Contract} found in the given assemblies (names ignore case).
// Parameters are bound by name from the query string and, for non-GET requests with an
// application/x-www-form-urlencoded body, from the form: arrays from repeated names (also "name[]"),
// enums by number or (ParameterEnumAllowsFieldNameParse) by member name, nullables and missing values
// as null, missing optional parameters as their default. A value that cannot be bound answers 400.
// Task and Task<T> results are awaited; a result is written by the content formatter; an operation
// without a result that wrote nothing answers 204; ReturnStatusCodeException answers its status.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace LightNode.Server
{
    internal sealed class OperationInfo
    {
        public Type ContractType;
        public MethodInfo Method;
        public ParameterInfo[] Parameters;
        public AcceptVerbs Verbs;
        /// <summary>Null for void and Task.</summary>
        public Type ResultType;
        public PropertyInfo TaskResult;
    }

    internal sealed class LightNodeEngine
    {
        readonly LightNodeOptions _options;
        readonly Dictionary<string, Dictionary<string, OperationInfo>> _contracts =
            new Dictionary<string, Dictionary<string, OperationInfo>>(StringComparer.OrdinalIgnoreCase);

        public LightNodeEngine(LightNodeOptions options, Assembly[] assemblies)
        {
            _options = options;
            foreach (var assembly in assemblies)
                Register(assembly);
        }

        void Register(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                if (!type.IsVisible || type.IsAbstract || !typeof(LightNodeContract).IsAssignableFrom(type))
                    continue;
                var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);
                var operations = new Dictionary<string, OperationInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var method in methods)
                {
                    if (method.IsSpecialName || method.IsGenericMethodDefinition
                        || method.DeclaringType == typeof(object) || method.DeclaringType == typeof(LightNodeContract))
                        continue;
                    if (operations.ContainsKey(method.Name))
                    {
                        Trace.TraceWarning("LightNode: overload " + type.Name + "." + method.Name + " ignored.");
                        continue;
                    }
                    var verbs = method.GetCustomAttributes<HttpVerbAttribute>(true).Aggregate((AcceptVerbs)0, (a, x) => a | x.AcceptVerbs);
                    var op = new OperationInfo
                    {
                        ContractType = type,
                        Method = method,
                        Parameters = method.GetParameters(),
                        Verbs = verbs == 0 ? _options.DefaultAcceptVerb : verbs,
                    };
                    if (method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
                    {
                        op.ResultType = method.ReturnType.GetGenericArguments()[0];
                        op.TaskResult = method.ReturnType.GetProperty("Result");
                    }
                    else if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task))
                    {
                        op.ResultType = method.ReturnType;
                    }
                    operations.Add(method.Name, op);
                }
                _contracts[type.Name] = operations;
            }
        }

        public async Task Process(IDictionary<string, object> env, Func<Task> next)
        {
            var context = new OwinContext(env);
            var segments = context.Request.Path.Value.Trim('/').Split('/');
            // Only the default formatter is used, so a path ending in another formatter's
            // extension matches no operation. LightNode itself picks among its specified
            // formatters by extension.
            var formatter = _options.DefaultFormatter;
            OperationInfo op = null;
            if (segments.Length == 2)
            {
                var name = segments[1];
                if (name.EndsWith("." + formatter.Ext, StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - formatter.Ext.Length - 1);
                Dictionary<string, OperationInfo> operations;
                if (_contracts.TryGetValue(segments[0], out operations))
                    operations.TryGetValue(name, out op);
            }

            AcceptVerbs verb;
            bool knownVerb = Enum.TryParse(context.Request.Method, true, out verb) && Enum.IsDefined(typeof(AcceptVerbs), verb);
            if (op == null || !knownVerb || (op.Verbs & verb) == 0)
            {
                if (_options.UseOtherMiddleware)
                    await next().ConfigureAwait(false);
                else
                    context.Response.StatusCode = op == null ? 404 : 405;
                return;
            }

            var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            AddValues(values, context.Request.Query);
            if (verb != AcceptVerbs.Get && context.Request.IsFormUrlEncoded)
                AddValues(values, await context.Request.ReadFormAsync().ConfigureAwait(false));

            object[] args;
            if (!TryBind(op, values, out args))
            {
                context.Response.StatusCode = 400;
                return;
            }

            object result;
            try
            {
                var contract = (LightNodeContract)Activator.CreateInstance(op.ContractType);
                contract.Environment = env;
                var returned = op.Method.Invoke(contract, args);
                var task = returned as Task;
                if (task != null)
                {
                    await task.ConfigureAwait(false);
                    result = op.TaskResult?.GetValue(task);
                }
                else
                {
                    result = returned;
                }
            }
            catch (Exception ex)
            {
                var inner = ex;
                while ((inner is TargetInvocationException || inner is AggregateException) && inner.InnerException != null)
                    inner = inner.InnerException;
                var status = inner as ReturnStatusCodeException;
                if (status != null)
                {
                    context.Response.StatusCode = status.StatusCode;
                    return;
                }
                if (_options.ErrorHandlingPolicy == ErrorHandlingPolicy.ThrowException)
                    ExceptionDispatchInfo.Capture(inner).Throw();
                Trace.TraceError("LightNode: " + op.ContractType.Name + "." + op.Method.Name + ": " + inner);
                context.Response.StatusCode = 500;
                return;
            }

            var body = context.Response.Body;
            if (op.ResultType == null)
            {
                if (!body.CanSeek || body.Length == 0)
                    context.Response.StatusCode = 204;
                return;
            }

            context.Response.SetHeader("Content-Type", formatter.MediaType + (formatter.Encoding != null ? "; charset=" + formatter.Encoding.WebName : ""));
            if (formatter.ContentEncoding != null)
                context.Response.SetHeader("Content-Encoding", formatter.ContentEncoding);
            formatter.Serialize(body, result);
        }

        static void AddValues(Dictionary<string, List<string>> values, ReadableStringCollection collection)
        {
            foreach (var pair in collection)
            {
                List<string> list;
                if (!values.TryGetValue(pair.Key, out list))
                    values[pair.Key] = list = new List<string>();
                list.AddRange(pair.Value);
            }
        }

        bool TryBind(OperationInfo op, Dictionary<string, List<string>> values, out object[] args)
        {
            args = new object[op.Parameters.Length];
            for (int i = 0; i < args.Length; i++)
            {
                var p = op.Parameters[i];
                var type = p.ParameterType;
                List<string> raw;
                if (!values.TryGetValue(p.Name, out raw))
                    values.TryGetValue(p.Name + "[]", out raw);

                if (type.IsArray)
                {
                    if (raw == null)
                    {
                        args[i] = p.HasDefaultValue ? p.DefaultValue : null;
                        continue;
                    }
                    var elementType = type.GetElementType();
                    var items = elementType == typeof(string) ? raw : raw.Where(x => x != "").ToList();
                    var array = Array.CreateInstance(elementType, items.Count);
                    for (int j = 0; j < items.Count; j++)
                    {
                        object item;
                        if (!TryConvert(items[j], elementType, out item))
                            return false;
                        array.SetValue(item, j);
                    }
                    args[i] = array;
                    continue;
                }

                var text = raw?.FirstOrDefault();
                if (text == null || (text == "" && type != typeof(string)))
                {
                    if (p.HasDefaultValue)
                        args[i] = p.DefaultValue ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
                    else if (type == typeof(string) ? _options.ParameterStringImplicitNullAsDefault : (!type.IsValueType || Nullable.GetUnderlyingType(type) != null))
                        args[i] = null;
                    else
                        return false;
                    continue;
                }

                object value;
                if (!TryConvert(text, type, out value))
                    return false;
                args[i] = value;
            }
            return true;
        }

        bool TryConvert(string text, Type type, out object value)
        {
            value = null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
            {
                value = text;
                return true;
            }
            if (target.IsEnum)
            {
                long number;
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    value = Enum.ToObject(target, number);
                    return true;
                }
                if (!_options.ParameterEnumAllowsFieldNameParse)
                    return false;
                try
                {
                    value = Enum.Parse(target, text, true);
                    return true;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
            try
            {
                value = Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return false;
            }
        }
    }
}

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class LightNodeAppBuilderExtensions
    {
        public static IAppBuilder UseLightNode(this IAppBuilder app, LightNode.Server.LightNodeOptions options, params Assembly[] hostAssemblies)
        {
            var engine = new LightNode.Server.LightNodeEngine(options, hostAssemblies);
            return app.Use(new Func<AppFunc, AppFunc>(next => env => engine.Process(env, () => next(env))));
        }
    }
}
