/*
 * Sends one HTTP request with HttpWebRequest and returns the status code with the whole response
 * body read into memory. HttpRequest does the work and turns every WebException into a status
 * code, while HttpGet wraps it for GET and returns data only on 200 OK.
 */
using System.IO;
using System.Net;
using System.Net.Http;

namespace NorvavanUpdate {
    internal static class Helper {
        public static (HttpStatusCode httpCode, byte[] returnData) HttpRequest(string url, HttpMethod method, byte[] postBuffer = null, int timeout = 5000) {
            var request = (HttpWebRequest) WebRequest.Create(url);

            //Some default values
            request.Method = method.Method;
            // Both values are in milliseconds: Timeout limits the wait for the response, and
            // ReadWriteTimeout limits each stream read or write.
            request.ReadWriteTimeout = timeout;
            request.Timeout = timeout;
            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version11;

            try {
                var dataBuffer = new byte[32768];

                if (method == HttpMethod.Post) {
                    // The body length has to be set before GetRequestStream is called.
                    request.ContentLength = postBuffer.Length;

                    using (var reqStream = request.GetRequestStream()) {
                        using (var binaryReqStream = new BinaryWriter(reqStream)) {
                            binaryReqStream.Write(postBuffer);
                        }
                    }
                }

                //Get the actual request and build the output buffer
                var response = request.GetResponse();
                using (var readStream = response.GetResponseStream()) {
                    using (var outStream = new MemoryStream()) {
                        using (var reader = new BinaryReader(readStream)) {
                            int read;
                            // Copies the body in 32 KB chunks until Read returns 0 at the end of
                            // the stream.
                            while ((read = reader.Read(dataBuffer, 0, dataBuffer.Length)) > 0) {
                                outStream.Write(dataBuffer, 0, read);
                            }

                            return (((HttpWebResponse) response).StatusCode, outStream.ToArray());
                        }
                    }
                }
            } catch (WebException ex) {
                // Error statuses such as 404 arrive here with Response set; the response is
                // disposed and its body is dropped.
                if (ex.Response != null) {
                    using (ex.Response) {
                        return (((HttpWebResponse) ex.Response).StatusCode, null);
                    }
                }

                // When there is no response at all, such as on a timeout, Gone is returned with
                // null data.
                return (HttpStatusCode.Gone, null);
            }
        }

        public static (HttpStatusCode httpCode, byte[] result) HttpGet(string url) {
            var (httpStatusCode, returnData) = HttpRequest(url, HttpMethod.Get);

            return httpStatusCode == HttpStatusCode.OK ? (httpStatusCode, returnData) : (httpStatusCode, null);
        }

    }
}
