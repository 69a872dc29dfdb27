/*
 * Routing tree node: named child directories, parameter children, accepted methods and an optional
 * handler.
 */
using System.Collections.Generic;

namespace CALVATIA.IO.Web
{
    public interface INode
    {
        HttpVerbs HttpVerbs { get; set; }
        IDictionary<string, DirectoryNode> Directories { get; }
        ICollection<ParameterNode> Parameters { get; }
        ProcessHandler ProcessHandler { get; set; }
    }
}
