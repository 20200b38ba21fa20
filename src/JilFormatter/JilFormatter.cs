using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Jil;
using TLibs;

namespace JilFormatter
{
    /// <summary>
    /// JSON through Jil. A string is written as it is: the controllers hand over text that they
    /// have already serialized.
    /// </summary>
    public class JilFormatter : MediaTypeFormatter
    {
        public JilFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/json"));
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/json"));
            SupportedEncodings.Add(new UTF8Encoding(false));
        }

        public override bool CanReadType(Type type) => true;

        public override bool CanWriteType(Type type) => true;

        public override async Task<object> ReadFromStreamAsync(Type type, Stream readStream, HttpContent content, IFormatterLogger formatterLogger)
        {
            using (var reader = new StreamReader(readStream, Encoding.UTF8))
                return JSON.Deserialize(await reader.ReadToEndAsync(), type, JHelper.Op);
        }

        public override Task WriteToStreamAsync(Type type, object value, Stream writeStream, HttpContent content, TransportContext transportContext)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value as string ?? JSON.Serialize(value, JHelper.Op));
            return writeStream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
