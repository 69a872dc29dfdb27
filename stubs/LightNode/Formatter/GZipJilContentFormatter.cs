// Stand-in for LightNode.Formatter.GZipJilContentFormatter (LightNode): writes a result as UTF-8 JSON
// through Jil (here the Jil stand-in) with the given Jil.Options, gzip-compressed, and says so with
// Content-Encoding: gzip.
using System.IO;
using System.IO.Compression;
using System.Text;
using LightNode.Core;

namespace LightNode.Formatter
{
    public class GZipJilContentFormatter : IContentFormatter
    {
        readonly Jil.Options _options;

        public GZipJilContentFormatter(Jil.Options options, string mediaType = "application/json", string ext = "json")
        {
            _options = options;
            MediaType = mediaType;
            Ext = ext;
        }

        public string MediaType { get; }
        public string Ext { get; }
        public Encoding Encoding { get; } = new UTF8Encoding(false);
        public string ContentEncoding => "gzip";

        public void Serialize(Stream stream, object obj)
        {
            using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, true))
            using (var writer = new StreamWriter(gzip, Encoding))
            {
                Jil.JSON.Serialize(obj, writer, _options);
            }
        }
    }
}
