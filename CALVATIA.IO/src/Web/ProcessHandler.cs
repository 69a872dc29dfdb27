/*
 * Runs one routed method through whichever of eight delegate shapes it was compiled to, and wraps
 * the outcome in a ProcessResult. The shape is chosen by ToProcessHandlerType from the method's
 * return type and from whether the caller passes an environment. ProcessHandlerType decides which
 * delegate property Run invokes. So the matching property must be set before Run is called, and
 * when RouteBuilder builds the handler only that one is. Run awaits the async shapes, so callers
 * always get back a single Task<ProcessResult>.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;

namespace CALVATIA.IO.Web
{
    public class ProcessHandler
    {
        public Action<object[]> Action { get; set; }
        public Func<object[], Task> AsyncAction { get; set; }
        public Action<IDictionary<string, object>, object[]> ApiBaseAction { get; set; }
        public Func<IDictionary<string, object>, object[], Task> ApiBaseAsyncAction { get; set; }
        public Func<object[], object> Func { get; set; }
        public Func<object[], Task<object>> AsyncFunc { get; set; }
        public Func<IDictionary<string, object>, object[], object> ApiBaseFunc { get; set; }
        public Func<IDictionary<string, object>, object[], Task<object>> ApiBaseAsyncFunc { get; set; }
        public ProcessHandlerType ProcessHandlerType { get; set; }
        public Type ReturnType { get; set; }

        /// <summary>
        /// Action shapes return an empty ProcessResult, which reports IsVoid. Func shapes pair the
        /// delegate's value with ReturnType. If the delegate for the current kind is unset, the
        /// call throws NullReferenceException. env is passed on only by the ApiBase shapes.
        /// </summary>
        public async Task<ProcessResult> Run(IDictionary<string, object> env, object[] args)
        {
            switch (ProcessHandlerType)
            {
                case ProcessHandlerType.Action:
                    Action(args);
                    return new ProcessResult();
                case ProcessHandlerType.Func:
                    return new ProcessResult(ReturnType, Func(args));
                case ProcessHandlerType.ApiBaseAction:
                    ApiBaseAction(env, args);
                    return new ProcessResult();
                case ProcessHandlerType.ApiBaseFunc:
                    return new ProcessResult(ReturnType, ApiBaseFunc(env, args));
                case ProcessHandlerType.AsyncAction:
                    await AsyncAction(args);
                    return new ProcessResult();
                case ProcessHandlerType.AsyncFunc:
                    return new ProcessResult(ReturnType, await AsyncFunc(args));
                case ProcessHandlerType.ApiBaseAsyncAction:
                    await ApiBaseAsyncAction(env, args);
                    return new ProcessResult();
                case ProcessHandlerType.ApiBaseAsyncFunc:
                    return new ProcessResult(ReturnType, await ApiBaseAsyncFunc(env, args));
                default:
                    throw new ArgumentOutOfRangeException(nameof(ProcessHandlerType));
            }
        }
    }

    public static class ProcessHandlerTypeExtensions
    {
        /// <summary>
        /// Task&lt;T&gt; maps to an async Func kind, and a plain Task to an async Action kind. Any
        /// other non-void type maps to Func, and void maps to Action. For example, Task&lt;int&gt;
        /// with isApiBase false gives AsyncFunc, and void with isApiBase true gives ApiBaseAction.
        /// </summary>
        public static ProcessHandlerType ToProcessHandlerType(this Type returnType, bool isApiBase)
        {
            if (typeof(Task).IsAssignableFrom(returnType))
            {
                // This tests the generic definition itself, so a type that only derives from
                // Task<T> falls into the Action branch.
                return (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
                    ? (isApiBase ? ProcessHandlerType.ApiBaseAsyncFunc : ProcessHandlerType.AsyncFunc)
                    : (isApiBase ? ProcessHandlerType.ApiBaseAsyncAction : ProcessHandlerType.AsyncAction);
            }
            return (returnType != VoidType)
                ? (isApiBase ? ProcessHandlerType.ApiBaseFunc : ProcessHandlerType.Func)
                : (isApiBase ? ProcessHandlerType.ApiBaseAction : ProcessHandlerType.Action);
        }

        private static readonly Type VoidType = typeof(void);
    }

    public class ProcessResult
    {
        public ProcessResult()
        {
        }
        public ProcessResult(object value)
        {
            Value = value;
        }
        public ProcessResult(Type type, object value)
        {
            Type = type;
            Value = value;
        }
        public object Value { get; }
        public Type Type { get; }
        /// <summary>
        /// True when either part is null, so a Func whose value comes back null is also reported as
        /// void.
        /// </summary>
        public bool IsVoid => (Type == null || Value == null);
    }
}
