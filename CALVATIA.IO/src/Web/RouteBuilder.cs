/*
 * Builds a routing tree from classes by reflection. Build gathers concrete classes from Assemblies
 * and ClassTypes, minus those marked IgnoreRoute, and keeps only ApiBase subclasses when
 * OnlyApiBase is set. AddNode then turns each public instance method into a path: a directory
 * named after the class, then one node per parameter. Parameters marked DirectoryPath become
 * directories named after the parameter, and all others become ParameterNodes that test the URL
 * segment with a regex predicate. The last node gets a ProcessHandler whose delegate is compiled
 * from an expression tree. That delegate creates a fresh instance of the class on every call, with
 * Environment set for ApiBase types, and casts each args element to its parameter type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CALVATIA.IO.Web
{
    public class RouteBuilder
    {
        public Assembly[] Assemblies { get; set; }
        public Type[] ClassTypes { get; set; }
        public bool OnlyApiBase { get; set; }

        public INode Build()
        {
            // Null arrays count as empty, and Union drops a type that appears both in an assembly
            // and in ClassTypes. The IgnoreRoute lookup also searches base classes.
            var types = ((Assemblies ?? new Assembly[0]).SelectMany(x => x.TryGetTypes()).Union(ClassTypes ?? new Type[0]))
                .Where(x => x.IsClass && !x.IsAbstract)
                .Where(x => (ApiBaseType.IsAssignableFrom(x) || !OnlyApiBase) && x.GetCustomAttribute<IgnoreRouteAttribute>(true) == null);

            var root = new DirectoryNode(HttpVerbs.All);
            foreach (var type in types)
            {
                // The compiled handlers call new on the class with no arguments, so a missing
                // public parameterless constructor fails here at build time rather than at request
                // time.
                if (!type.GetConstructors().Any(x => x.GetParameters().Length == 0)) throw new InvalidOperationException($"Type needs parameterless constructor, class:{type.FullName}");
                foreach (var info in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Skips compiler-generated members such as property accessors, which carry
                    // both SpecialName and HideBySig.
                    if (info.IsSpecialName && ((info.Attributes & MethodAttributes.HideBySig) != 0)) continue;
                    string methodName = info.Name;
                    // The four methods every class inherits from object are never routed.
                    if (methodName == "Equals") continue;
                    if (methodName == "GetHashCode") continue;
                    if (methodName == "GetType") continue;
                    if (methodName == "ToString") continue;
                    AddNode(root, type, info);
                }
            }
            return root;
        }
        private void AddNode(INode root, Type classType, MethodInfo methodInfo)
        {
            {
                if (methodInfo.GetCustomAttribute<IgnoreRouteAttribute>(true) != null) return;
            }
            string methodName = methodInfo.Name;
            HttpVerbs currentVerbs = HttpVerbs.None;
            // A method whose name passes IsVerbString takes its verbs from its name, and its
            // HttpVerbAttribtue attributes are then ignored. Otherwise the verbs of all such
            // attributes are OR-ed together. A method with neither gets None and is not routed.
            if (methodName.IsVerbString()) currentVerbs = methodName.ToHttpVerbs();
            else currentVerbs = methodInfo.GetCustomAttributes<HttpVerbAttribtue>(true).Aggregate(HttpVerbs.None, (x, y) => x | y.AcceptVerbs);
            if (currentVerbs == HttpVerbs.None) return;

            string classTypeName = classType.Name;
            DirectoryNode currentNode = null;
            // The key is the short type name, so classes with the same Name in different
            // namespaces share one directory. The directory's verbs grow to the union of the verbs
            // of all its methods.
            if (!root.Directories.ContainsKey(classTypeName))
            {
                currentNode = new DirectoryNode(currentVerbs);
                root.Directories.Add(classTypeName, currentNode);
            }
            else
            {
                currentNode = root.Directories[classTypeName];
                currentNode.HttpVerbs = currentNode.HttpVerbs | currentVerbs;
            }

            INode tempNode = currentNode;
            ParameterInfo[] parameters = methodInfo.GetParameters();
            // Parameters are walked in declaration order. For example, M([DirectoryPath] string
            // id, int n) yields root/ClassName/id/{int}, with the handler on the int node. A
            // directory is reused when its name already exists. A ParameterNode is always new, so
            // methods with the same leading parameter get sibling nodes.
            for (int i = 0; i < parameters.Length; i++)
            {
                var item = parameters[i];
                var parameterType = item.ParameterType;
                if (!parameterType.CanUse()) throw new NotSupportedException($"Not supported parameter type, Type:{parameterType}");

                if (item.GetCustomAttribute<DirectoryPathAttribute>(true) != null)
                {
                    string parameterName = item.Name;
                    if (!tempNode.Directories.ContainsKey(parameterName)) tempNode.Directories.Add(parameterName, new DirectoryNode(currentVerbs));
                    tempNode = tempNode.Directories[parameterName];
                    tempNode.HttpVerbs = tempNode.HttpVerbs | currentVerbs;
                }
                else
                {
                    // Only the final plain parameter is checked: it throws if a sibling
                    // ParameterNode at this level already holds a handler whose verbs Contains the
                    // current verbs.
                    if (i == (parameters.Length - 1))
                    {
                        if (tempNode.Parameters.Any(x => x.ProcessHandler != null && x.HttpVerbs.Contains(currentVerbs))) throw new InvalidOperationException($"verbs kaburi");
                    }
                    var parameterNode = new ParameterNode(currentVerbs, parameterType, GetPredicate(parameterType)); ;
                    tempNode.Parameters.Add(parameterNode);
                    tempNode = parameterNode;
                }
            }
            // A node holds at most one handler. For example, two routed methods without parameters
            // in one class both end on the class directory, so the second one throws whatever its
            // verbs.
            if (tempNode.ProcessHandler != null) throw new InvalidOperationException($"hukusuu auruyo");
            tempNode.ProcessHandler = CreateHandler(classType, methodInfo);
        }
        private static readonly Type ApiBaseType = typeof(ApiBase);
        /// <summary>
        /// The kind is derived from the raw return type and whether the class derives from ApiBase.
        /// The switch then fills only the one delegate that Run will call for that kind.
        /// </summary>
        private ProcessHandler CreateHandler(Type classType, MethodInfo methodInfo)
        {
            var result = new ProcessHandler();
            result.ReturnType = methodInfo.ReturnType;
            result.ProcessHandlerType = result.ReturnType.ToProcessHandlerType(ApiBaseType.IsAssignableFrom(classType));
            switch (result.ProcessHandlerType)
            {
                case ProcessHandlerType.Action:
                    result.Action = CreateAction(classType, methodInfo);
                    break;
                case ProcessHandlerType.AsyncAction:
                    result.AsyncAction = CreateAsyncAction(classType, methodInfo);
                    break;
                case ProcessHandlerType.ApiBaseAction:
                    result.ApiBaseAction = CreateApiBaseAction(classType, methodInfo);
                    break;
                case ProcessHandlerType.ApiBaseAsyncAction:
                    result.ApiBaseAsyncAction = CreateApiBaseAsyncAction(classType, methodInfo);
                    break;
                case ProcessHandlerType.Func:
                    result.Func = CreateFunc(classType, methodInfo);
                    break;
                case ProcessHandlerType.AsyncFunc:
                    result.AsyncFunc = CreateAsyncFunc(classType, methodInfo);
                    break;
                case ProcessHandlerType.ApiBaseFunc:
                    result.ApiBaseFunc = CreateApiBaseFunc(classType, methodInfo);
                    break;
                case ProcessHandlerType.ApiBaseAsyncFunc:
                    result.ApiBaseAsyncFunc = CreateApiBaseAsyncFunc(classType, methodInfo);
                    break;
            }
            return result;
        }

        /// <summary>
        /// The negative lookahead rejects empty and whitespace-only text, so "a" matches while ""
        /// and "  " do not.
        /// </summary>
        private static readonly Regex StringRegex = new Regex("^(?!\\s*$).+");
        private static readonly Regex SignedNumberRegex = new Regex(@"^-*[0-9]+$");
        private static readonly Regex UnsignedNumberRegex = new Regex(@"^[0-9]+$");
        private static readonly Regex FloatingPointNumberRegex = new Regex(@"^-*[0-9,\.]+$");
        private static readonly Regex GuidRegex = new Regex(@"^(\{{0,1}([0-9a-fA-F]){8}-([0-9a-fA-F]){4}-([0-9a-fA-F]){4}-([0-9a-fA-F]){4}-([0-9a-fA-F]){12}\}{0,1})$");
        private static readonly Regex DateTimeRegex = new Regex(@"^[0-9\/tTzZ\-.:]+$");
        /// <summary>
        /// Returns the test a URL segment must pass for a ParameterNode of this type. "-12" passes
        /// for int, "12" for uint, and "12.5" for double. Guids may be wrapped in braces. bool
        /// accepts "true" or "false" in any case, or a signed integer such as "1". Any other type
        /// throws NotSupportedException, which aborts AddNode.
        /// </summary>
        private Func<string, bool> GetPredicate(Type parameterType)
        {
            if (parameterType == typeof(string)) return s => { return StringRegex.IsMatch(s); };
            if (parameterType == typeof(int) || parameterType == typeof(short) || parameterType == typeof(long)) return s => { return SignedNumberRegex.IsMatch(s); };
            if (parameterType == typeof(uint) || parameterType == typeof(ushort) || parameterType == typeof(ulong)) return s => { return UnsignedNumberRegex.IsMatch(s); };
            if (parameterType == typeof(float) || parameterType == typeof(double) || parameterType == typeof(decimal)) return s => { return FloatingPointNumberRegex.IsMatch(s); };
            if (parameterType == typeof(Guid)) return s => { return GuidRegex.IsMatch(s); };
            if (parameterType == typeof(DateTime)) return s => { return DateTimeRegex.IsMatch(s); };
            if (parameterType == typeof(bool)) return s => { return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("false", StringComparison.OrdinalIgnoreCase) || SignedNumberRegex.IsMatch(s); };
            throw new NotSupportedException(parameterType.ToString());
        }

        /// <summary>
        /// The compiled delegate does new classType() on every call, then unboxes or casts args[i]
        /// to parameter i. A shorter array throws IndexOutOfRangeException, and a mismatched
        /// element throws InvalidCastException.
        /// </summary>
        private Action<object[]> CreateAction(Type classType, MethodInfo methodInfo)
        {
            var instanceExpression = Expression.New(classType);
            var paramArg = Expression.Parameter(typeof(object[]), "args");
            var argsExp = methodInfo.GetParameters().Select((p, i) => Expression.Convert(Expression.ArrayIndex(paramArg, Expression.Constant(i)), p.ParameterType)).ToArray();
            return Expression.Lambda<Action<object[]>>(Expression.Call(instanceExpression, methodInfo, argsExp), paramArg).Compile();
        }
        private Func<object[], Task> CreateAsyncAction(Type classType, MethodInfo methodInfo)
        {
            var instanceExpression = Expression.New(classType);
            var paramArg = Expression.Parameter(typeof(object[]), "args");
            var argsExp = methodInfo.GetParameters().Select((p, i) => Expression.Convert(Expression.ArrayIndex(paramArg, Expression.Constant(i)), p.ParameterType)).ToArray();
            return Expression.Lambda<Func<object[], Task>>(Expression.Call(instanceExpression, methodInfo, argsExp), paramArg).Compile();
        }
        /// <summary>
        /// MemberInit assigns Environment from the first delegate argument before the method runs,
        /// so the method sees the request's environment.
        /// </summary>
        private Action<IDictionary<string, object>, object[]> CreateApiBaseAction(Type classType, MethodInfo methodInfo)
        {
            var dictionaryExpression = Expression.Parameter(typeof(IDictionary<string, object>), "environment");
            var hoge = Expression.Bind(typeof(ApiBase).GetProperty(nameof(ApiBase.Environment)), dictionaryExpression);
            var instanceExpression = Expression.MemberInit(Expression.New(classType), hoge);
            var paramArg = Expression.Parameter(typeof(object[]), "args");
            var argsExp = methodInfo.GetParameters().Select((p, i) => Expression.Convert(Expression.ArrayIndex(paramArg, Expression.Constant(i)), p.ParameterType)).ToArray();
            return Expression.Lambda<Action<IDictionary<string, object>, object[]>>(Expression.Call(instanceExpression, methodInfo, argsExp), dictionaryExpression, paramArg).Compile();
        }
        private Func<IDictionary<string, object>, object[], Task> CreateApiBaseAsyncAction(Type classType, MethodInfo methodInfo)
        {
            var dictionaryExpression = Expression.Parameter(typeof(IDictionary<string, object>), "environment");
            var hoge = Expression.Bind(typeof(ApiBase).GetProperty(nameof(ApiBase.Environment)), dictionaryExpression);
            var instanceExpression = Expression.MemberInit(Expression.New(classType), hoge);
            var paramArg = Expression.Parameter(typeof(object[]), "args");
            var argsExp = methodInfo.GetParameters().Select((p, i) => Expression.Convert(Expression.ArrayIndex(paramArg, Expression.Constant(i)), p.ParameterType)).ToArray();
            return Expression.Lambda<Func<IDictionary<string, object>, object[], Task>>(Expression.Call(instanceExpression, methodInfo, argsExp), dictionaryExpression, paramArg).Compile();
        }

        private Func<object[], object> CreateFunc(Type classType, MethodInfo methodInfo)
        {
            var instanceExpression = Expression.New(classType);
            var paramArg = Expression.Parameter(typeof(object[]), "args");
            var argsExp = methodInfo.GetParameters().Select((p, i) => Expression.Convert(Expression.ArrayIndex(paramArg, Expression.Constant(i)), p.ParameterType)).ToArray();
            // Expression.Lambda requires the body to match object, so the result is converted to
            // object.
            return Expression.Lambda<Func<object[], object>>(Expression.Convert(Expression.Call(instanceExpression, methodInfo, argsExp), typeof(object)), paramArg).Compile();
        }
        private Func<object[], Task<object>> CreateAsyncFunc(Type classType, MethodInfo methodInfo)
        {
            var instanceExpression = Expression.New(classType);
            var paramArg = Expression.Parameter(typeof(object[]), "args");
            var argsExp = methodInfo.GetParameters().Select((p, i) => Expression.Convert(Expression.ArrayIndex(paramArg, Expression.Constant(i)), p.ParameterType)).ToArray();
            // The body type must match Task<object>, so other task results are rewrapped.
            return Expression.Lambda<Func<object[], Task<object>>>(ToObjectTask(Expression.Call(instanceExpression, methodInfo, argsExp)), paramArg).Compile();
        }
        private Func<IDictionary<string, object>, object[], object> CreateApiBaseFunc(Type classType, MethodInfo methodInfo)
        {
            var dictionaryExpression = Expression.Parameter(typeof(IDictionary<string, object>), "environment");
            var hoge = Expression.Bind(typeof(ApiBase).GetProperty(nameof(ApiBase.Environment)), dictionaryExpression);
            var instanceExpression = Expression.MemberInit(Expression.New(classType), hoge);
            var paramArg = Expression.Parameter(typeof(object[]), "args");
            var argsExp = methodInfo.GetParameters().Select((p, i) => Expression.Convert(Expression.ArrayIndex(paramArg, Expression.Constant(i)), p.ParameterType)).ToArray();
            return Expression.Lambda<Func<IDictionary<string, object>, object[], object>>(Expression.Convert(Expression.Call(instanceExpression, methodInfo, argsExp), typeof(object)), dictionaryExpression, paramArg).Compile();
        }
        private Func<IDictionary<string, object>, object[], Task<object>> CreateApiBaseAsyncFunc(Type classType, MethodInfo methodInfo)
        {
            var dictionaryExpression = Expression.Parameter(typeof(IDictionary<string, object>), "environment");
            var hoge = Expression.Bind(typeof(ApiBase).GetProperty(nameof(ApiBase.Environment)), dictionaryExpression);
            var instanceExpression = Expression.MemberInit(Expression.New(classType), hoge);
            var paramArg = Expression.Parameter(typeof(object[]), "args");
            var argsExp = methodInfo.GetParameters().Select((p, i) => Expression.Convert(Expression.ArrayIndex(paramArg, Expression.Constant(i)), p.ParameterType)).ToArray();
            return Expression.Lambda<Func<IDictionary<string, object>, object[], Task<object>>>(ToObjectTask(Expression.Call(instanceExpression, methodInfo, argsExp)), dictionaryExpression, paramArg).Compile();
        }
        /// <summary>
        /// Awaits a Task&lt;T&gt; and returns its result boxed, so any Task&lt;T&gt; can be exposed
        /// as Task&lt;object&gt;.
        /// </summary>
        private static async Task<object> AwaitAsObject<T>(Task<T> task)
        {
            return await task;
        }
        /// <summary>
        /// Only async Func kinds reach here, so call.Type is a Task&lt;T&gt;. For example,
        /// Task&lt;int&gt; is wrapped in AwaitAsObject&lt;int&gt;, while Task&lt;object&gt; passes
        /// through unchanged.
        /// </summary>
        private static Expression ToObjectTask(Expression call)
        {
            if (call.Type == typeof(Task<object>)) return call;
            var method = typeof(RouteBuilder).GetMethod(nameof(AwaitAsObject), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(call.Type.GetGenericArguments()[0]);
            return Expression.Call(method, call);
        }
    }
}
