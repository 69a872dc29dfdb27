// Stand-in for LightNode.Core.IContentFormatter (LightNode): what writes an operation's result into
// the response body, and the headers that go with it.
using System.IO;
using System.Text;

namespace LightNode.Core
{
    public interface IContentFormatter
    {
        /// <summary>e.g. "application/json".</summary>
        string MediaType { get; }
        /// <summary>File extension (without '.') that picks this formatter, e.g. "json" in /Contract/Operation.json.</summary>
        string Ext { get; }
        /// <summary>Text encoding for the charset of the Content-Type, or null.</summary>
        Encoding Encoding { get; }
        /// <summary>Value of the Content-Encoding header, e.g. "gzip", or null.</summary>
        string ContentEncoding { get; }
        void Serialize(Stream stream, object obj);
    }
}
