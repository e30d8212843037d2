/*
 * Plain property bags with no behavior. One holds what a file upload sends (credentials, file
 * name, MIME type and content), and the other holds what the reply returns: raw HTTP parts plus a
 * file URI and MIME type.
 */
using System.Collections.Generic;

namespace Skipper.Agent.Core
{
    public sealed class GeminiFileUploadRequest
    {
        public string ApiKey { get; set; }

        public string FileName { get; set; }

        public string MimeType { get; set; }

        public byte[] FileBytes { get; set; }
    }

    public sealed class GeminiFileUploadResponse
    {
        public int StatusCode { get; set; }

        public string ContentType { get; set; }

        public string Body { get; set; }

        public IDictionary<string, string> Headers { get; set; }

        public string FileUri { get; set; }

        public string MimeType { get; set; }
    }
}
