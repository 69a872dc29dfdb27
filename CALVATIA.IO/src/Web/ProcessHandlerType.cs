/*
 * Eight handler kinds, pairing Action and Func forms with ApiBase and Async variants.
 */
using System;

namespace CALVATIA.IO.Web
{
    public enum ProcessHandlerType
    {
        Action, Func,
        ApiBaseAction, ApiBaseFunc,
        AsyncAction, AsyncFunc,
        ApiBaseAsyncAction, ApiBaseAsyncFunc,
    }
}
