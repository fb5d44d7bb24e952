using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace Atom.Web
{
    /// <summary>
    /// Performs HTTP navigations, form submissions and downloads.
    /// </summary>
    public class HttpBrowser
    {
        /// <summary>
        /// Sent as the Accept header; the q values rank HTML below XML and let any type through at
        /// 0.5.
        /// </summary>
        private string acceptedFormats = "text/xml,application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";
        private CookieContainer cookies = new CookieContainer();
        private WebProxy proxy;
        /// <summary>
        /// Holds the most recent response; every request overwrites it, so this instance is not
        /// meant for concurrent requests.
        /// </summary>
        private HttpWebResponse response;
        private ResponseInfo responseInfo;
        /// <summary>
        /// One minute fifteen seconds; BuildRequest converts it to 75000 milliseconds for the
        /// request timeout.
        /// </summary>
        private TimeSpan timeOut = new TimeSpan(0, 1, 15);
        private string userAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; .NET CLR 1.0.3705)";
        private bool useProxy;
        public event EventHandler<NavigateCompletedEventArgs> NavigateCompleted;

        /// <summary>
        /// Applies the shared settings to every request, so cookies set by one response are sent
        /// with the next through the same container.
        /// </summary>
        private void BuildRequest(HttpWebRequest request, FormMethod method)
        {
            // The proxy to redirect the request to.
            if (UseProxy)
            {
                // The proxy is only applied while UseProxy is true; setting Proxy alone changes
                // nothing.
                request.Proxy = proxy;
            }

            // Setup the desired settings.
            request.Timeout = (int)timeOut.TotalMilliseconds;
            // Each request closes its connection, so no pooled connection carries state between
            // navigations.
            request.KeepAlive = false;
            request.UserAgent = userAgent;
            request.CookieContainer = cookies;
            request.Accept = acceptedFormats;

            if (method == FormMethod.Get)
            {
                request.Method = "GET";
            }
            else
            {
                // Every method other than Get is sent as POST.
                request.Method = "POST";
            }
        }

        /// <summary>
        /// Builds key=value pairs joined by '&amp;', each part URL-encoded; a key with two values,
        /// such as a=1 and a=2, yields "a=1&amp;a=2".
        /// </summary>
        private static string CreateQueryString(NameValueCollection query)
        {
            // A null query gives an empty string, so callers can append it without a check.
            if (query == null)
            {
                return string.Empty;
            }

            var buffer = new StringBuilder();

            foreach (string key in query.Keys)
            {
                foreach (string value in query.GetValues(key) ?? new string[0])
                {
                    buffer.Append(HttpUtility.UrlEncode(key));
                    buffer.Append("=");
                    buffer.Append(HttpUtility.UrlEncode(value));
                    buffer.Append("&");
                }
            }

            if (buffer.Length > 0)
            {
                // Drops the trailing '&' left by the loop; an empty collection skips this and
                // returns "".
                buffer.Length -= 1;
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Gets the <see cref="byte"/> array from the specified url.
        /// </summary>
        /// <param name="url">The url to the data.</param>
        /// <returns>The downloaded data.</returns>
        public byte[] DownloadBytes(Uri url)
        {
            using (var msStream = new MemoryStream())
            {
                var request = (HttpWebRequest)(HttpWebRequest.Create(url));

                // The response is stored in the field and then disposed by the using block, so the
                // field refers to a closed response afterwards.
                response = RequestGet(request);

                using (response)
                using (var stream = response.GetResponseStream())
                {
                    var buffer = new byte[256];

                    var readLen = stream.Read(buffer, 0, buffer.Length);

                    while (readLen > 0)
                    {
                        msStream.Write(buffer, 0, readLen);
                        readLen = stream.Read(buffer, 0, buffer.Length);
                    }
                }

                return msStream.ToArray();
            }
        }

        /// <summary>
        /// Downloads the specified file to a local location path.
        /// </summary>
        /// <param name="file">The location of the file.</param>
        /// <param name="fileName">The name of the output file.</param>
        public void DownloadFile(Uri file, string fileName)
        {
            // FileMode.Create truncates an existing file; it is created before the request, so a
            // failed request still leaves an empty file behind.
            using (var fileStream = new FileStream(fileName, FileMode.Create))
            {
                var request = (HttpWebRequest)(HttpWebRequest.Create(file));

                response = RequestGet(request);

                using (response)
                using (var stream = response.GetResponseStream())
                {
                    var buffer = new byte[256];

                    var readLen = stream.Read(buffer, 0, buffer.Length);

                    while (readLen > 0)
                    {
                        fileStream.Write(buffer, 0, readLen);
                        readLen = stream.Read(buffer, 0, buffer.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Requests the specified url and returns the response stream.
        /// </summary>
        /// <param name="url">The url of location from the data to download.</param>
        /// <returns>A <see cref="Stream"/> with the data from the specified url location.</returns>
        public Stream DownloadStream(Uri url)
        {
            var request = (HttpWebRequest)(HttpWebRequest.Create(url));

            response = RequestGet(request);

            // The caller owns the returned stream and must close it to release the connection.
            return response.GetResponseStream();
        }

        /// <summary>
        /// Submits a request using the specified headers, content and files.
        /// </summary>
        /// <param name="url">The url to the location the data will be posted to.</param>
        /// <param name="query">A <see cref="NameValueCollection"/> containing the headers and content data.</param>
        /// <param name="files">A collection of files.</param>
        public void MultipartPost(Uri url, NameValueCollection query, IList<FormFile> files)
        {
            long contentLength = 0;
            // The boundary is derived from the current tick count in hex, so it changes per call;
            // it must not occur inside any part.
            var boundary = "----------" + DateTime.Now.Ticks.ToString("x", CultureInfo.InvariantCulture);

            // Create the request and configure it.
            var request = (HttpWebRequest)HttpWebRequest.Create(url);
            BuildRequest(request, FormMethod.Post);
            // The server splits the parts with this boundary, so it must equal the one written
            // into the body.
            request.ContentType = "multipart/form-data; boundary=" + boundary;

            // Used to build the headers and collect the data to transmit.
            var buffer = new StringBuilder();
            var requestData = new MemoryStream();

            using (requestData)
            {
                // Create the list of all the headers.
                if (query != null)
                {
                    foreach (string key in query.Keys)
                    {
                        foreach (string value in query.GetValues(key) ?? new string[0])
                        {
                            // Each value of a key becomes its own form-data part, so repeated keys
                            // are sent as repeated fields.
                            buffer.Append("--");
                            buffer.Append(boundary);
                            buffer.Append("\r\nContent-Disposition: form-data; name=\"");
                            buffer.Append(key);
                            buffer.Append("\"\r\n\r\n");
                            buffer.Append(value);
                            buffer.Append("\r\n");
                        }
                    }
                }

                // Add the files and their headers.
                if (files != null && (files.Count > 0))
                {
                    // The headers of the text fields are still in the buffer and are written
                    // together with the first file's part header.
                    foreach (var file in files)
                    {
                        // Setup the required headers.
                        buffer.Append("--");
                        buffer.Append(boundary);
                        buffer.Append("\r\nContent-Disposition: form-data; name=\"");
                        buffer.Append(file.Name);
                        buffer.Append("\"; filename=\"");
                        // Only the file name is sent, never the local directory.
                        buffer.Append(Path.GetFileName(file.Location));
                        buffer.Append("\"\r\nContent-Type: ");

                        var mimeType = file.MimeType;

                        if (string.IsNullOrEmpty(mimeType))
                        {
                            buffer.Append("application/octet-stream");
                        }
                        else
                        {
                            buffer.Append(mimeType);
                        }

                        buffer.Append("\r\n\r\n");

                        // Write the headers to the stream.
                        var headerBytes = Encoding.UTF8.GetBytes(buffer.ToString());
                        requestData.Write(headerBytes, 0, headerBytes.Length);
                        // The length is counted in encoded bytes, not characters, because
                        // non-ASCII field values take more than one byte each.
                        contentLength += headerBytes.Length;

                        // Write the file content.
                        using (var fileStream = new FileStream(file.Location, FileMode.Open, FileAccess.Read))
                        {
                            // Update the content-length with the file lenght.
                            contentLength += fileStream.Length;

                            // Iterate across the file, blocked 4k to avoid high memory-usage when transmitting big files. (>500Mb).
                            var fileBuffer = new Byte[Math.Min(4096, (int)fileStream.Length)];
                            // An empty file gives a zero-length buffer, so the loop reads nothing
                            // and only the part headers are sent.
                            int bytesRead;

                            while ((bytesRead = fileStream.Read(fileBuffer, 0, fileBuffer.Length)) != 0)
                            {
                                requestData.Write(fileBuffer, 0, bytesRead);
                            }
                        }

                        // Start the headers of the next part on a new line.
                        buffer = new StringBuilder("\r\n");
                    }
                }
                else
                {
                    // Remove the last "\r\n"; with no fields there is none.
                    if (buffer.Length > 0)
                    {
                        buffer.Length -= 2;
                    }

                    // Write the headers to the stream.
                    var headerBytes = Encoding.UTF8.GetBytes(buffer.ToString());
                    requestData.Write(headerBytes, 0, headerBytes.Length);
                    contentLength += headerBytes.Length;
                }

                // Add the footer.
                var footerBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                requestData.Write(footerBytes, 0, footerBytes.Length);
                contentLength += footerBytes.Length;

                // ContentLength must equal the bytes written below, or the request fails.
                request.ContentLength = contentLength;

                // Write the stream to the server.
                using (var sendStream = request.GetRequestStream())
                {
                    // Rewind, since writing left the position at the end of the stream.
                    requestData.Position = 0;
                    var requestBytes = new byte[requestData.Length];
                    requestData.Read(requestBytes, 0, requestBytes.Length);
                    sendStream.Write(requestBytes, 0, requestBytes.Length);
                }
            }

            // Update the response.
            response = (HttpWebResponse)request.GetResponse();
            // ReadResponse disposes the response after reading it into ResponseInfo.
            responseInfo = ReadResponse(response);
        }

        /// <summary>
        /// Navigates browser to the specified URL.
        /// </summary>
        /// <param name="url">The url.</param>
        public void Navigate(string url)
        {
            Navigate(new Uri(url));
        }

        /// <summary>
        /// Navigates browser to the specified URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        public void Navigate(Uri url)
        {
            response = RequestGet((HttpWebRequest)HttpWebRequest.Create(url));
            responseInfo = ReadResponse(response);
        }

        /// <summary>
        /// Navigates the specified URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="query">The query.</param>
        /// <param name="method">The method.</param>
        public void Navigate(string url, NameValueCollection query, FormMethod method)
        {
            Navigate(new Uri(url), query, method);
        }

        /// <summary>
        /// Navigates the specified URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="query">The query.</param>
        /// <param name="method">The method.</param>
        public void Navigate(Uri url, NameValueCollection query, FormMethod method)
        {
            // Computed for both methods: the body of a POST, or appended to the url for a GET.
            var postQueryString = CreateQueryString(query);

            if (method == FormMethod.Post)
            {
                var request = (HttpWebRequest)(HttpWebRequest.Create(url));

                // Any method other than Post or Get sends nothing and reads the old response
                // again.
                response = RequestPost(request, postQueryString);
            }
            else if (method == FormMethod.Get)
            {
                if (url != null)
                {
                    // An existing query string gets the new pairs after '&' instead of a second
                    // '?'.
                    if (url.AbsoluteUri.Contains("?"))
                    {
                        url = new Uri(url.AbsoluteUri + "&" + postQueryString);
                    }
                    else
                    {
                        // With an empty query this still appends a bare '?'.
                        url = new Uri(url.AbsoluteUri + "?" + postQueryString);
                    }
                }

                var request = (HttpWebRequest)(HttpWebRequest.Create(url));

                response = RequestGet(request);
            }

            responseInfo = ReadResponse(response);
        }

        /// <summary>
        /// Asynchronously navigates to the specified URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        public void NavigateAsync(string url)
        {
            NavigateAsync(new Uri(url));
        }

        /// <summary>
        /// Asynchronously navigates to the specified url.
        /// </summary>
        /// <param name="url">The URL.</param>
        public void NavigateAsync(Uri url)
        {
            NavigateAsync(url, null);
        }

        /// <summary>
        /// Asynchronously navigates to the specified url.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="userState">The user state.</param>
        public void NavigateAsync(string url, object userState)
        {
            NavigateAsync(new Uri(url), userState);
        }

        /// <summary>
        /// Asynchronously navigates to the specified url.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="userState">The userstate.</param>
        public void NavigateAsync(Uri url, object userState)
        {
            NavigateAsync(url, null, FormMethod.Get, userState);
        }

        /// <summary>
        /// Asynchronously navigates to the specified url and sends the specified data.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="query">The query.</param>
        /// <param name="method">The method.</param>
        public void NavigateAsync(string url, NameValueCollection query, FormMethod method)
        {
            NavigateAsync(new Uri(url), query, method);
        }

        /// <summary>
        /// Asynchronously navigates to the specified url and sends the specified data.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="query">The query.</param>
        /// <param name="method">The method.</param>
        public void NavigateAsync(Uri url, NameValueCollection query, FormMethod method)
        {
            NavigateAsync(url, query, method, null);
        }

        /// <summary>
        /// Asynchronously navigates to the specified url and sends the specified data.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="query">The query.</param>
        /// <param name="method">The method.</param>
        /// <param name="userState">The user state.</param>
        public void NavigateAsync(string url, NameValueCollection query, FormMethod method, object userState)
        {
            NavigateAsync(new Uri(url), query, method, userState);
        }

        /// <summary>
        /// Asynchronously navigates to the specified url and sends the specified data.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="query">The query.</param>
        /// <param name="method">The method.</param>
        /// <param name="userState">The user state.</param>
        public void NavigateAsync(Uri url, NameValueCollection query, FormMethod method, object userState)
        {
            var postQueryString = CreateQueryString(query);

            // Build the state object containing all the data required to transmitt.
            var state = new RequestState
            {
                Request = (HttpWebRequest)(HttpWebRequest.Create(url)),
                UserState = userState
            };

            // Configured once here for POST; for GET it is rebuilt below with the query on the
            // url.
            BuildRequest(state.Request, method);

            if (method == FormMethod.Get)
            {
                if (url != null)
                {
                    if (url.AbsoluteUri.Contains("?"))
                    {
                        url = new Uri(url.AbsoluteUri + "&" + postQueryString);
                    }
                    else
                    {
                        url = new Uri(url.AbsoluteUri + "?" + postQueryString);
                    }

                    // The request made before lacks the query, so it is replaced by one to the
                    // extended url.
                    state.Request = (HttpWebRequest)(HttpWebRequest.Create(url));
                    BuildRequest(state.Request, method);
                }

                // Past the request to the appropriate call back.
                state.Request.BeginGetResponse(ResponseCallback, state);
            }
            else if (method == FormMethod.Post)
            {
                state.Request.ContentType = "application/x-www-form-urlencoded";
                state.QueryString = postQueryString;

                // The async POST body is UTF-8, while the sync RequestPost uses ASCII.
                state.WriteBuffer = new UTF8Encoding().GetBytes(postQueryString);
                state.Request.ContentLength = state.WriteBuffer.Length;

                state.Request.BeginGetRequestStream(RequestCallback, state);
            }
        }

        /// <summary>
        /// Disposing the response after ResponseInfo has read it frees the connection; the response
        /// is not usable afterwards.
        /// </summary>
        private ResponseInfo ReadResponse(HttpWebResponse response)
        {
            using (response)
            {
                return new ResponseInfo(response, this);
            }
        }

        // This is the final call-back, it will at the end of this method close the stream and request.
        private void ReadResponseCallback(IAsyncResult result)
        {
            // Cast the user state back.
            var state = (RequestState)result.AsyncState;

            // Chained reads: each callback appends one chunk and starts the next read until a read
            // returns 0.
            var responseStream = state.ResponseStream;

            // Reads the data read by the readStream.
            var read = responseStream.EndRead(result);

            // Data was available, add it and read the next part.
            if (read > 0)
            {
                // One decoder for all chunks keeps a multi-byte character that is split across
                // chunks whole.
                var chars = new char[state.Decoder.GetCharCount(state.ReadBuffer, 0, read)];
                state.Decoder.GetChars(state.ReadBuffer, 0, read, chars, 0);
                state.Data.Append(chars);
                responseStream.BeginRead(state.ReadBuffer, 0, state.ReadBuffer.Length, ReadResponseCallback, state);
            }
            else
            {
                // No more data present, close the stream.
                responseStream.Close();

                // Call the external completed handler.
                var handler = NavigateCompleted;

                // Completion is raised on the thread of the last read callback, not the caller's;
                // nothing is raised when no handler is attached.
                if (handler != null)
                {
                    // This result is only passed to handlers; the browser's own responseInfo and
                    // Page are not updated.
                    handler(this, new NavigateCompletedEventArgs(null, false, state.UserState, new ResponseInfo(state.Response, this, state.Data.ToString())));
                }
            }
        }

        private void RequestCallback(IAsyncResult result)
        {
            // The implementation for our client side asynchronous request.
            var state = (RequestState)result.AsyncState;

            // Second step of an async POST: write the body, then WriteRequestCallback asks for the
            // response.
            state.RequestStream = state.Request.EndGetRequestStream(result);
            state.RequestStream.BeginWrite(state.WriteBuffer, 0, state.WriteBuffer.Length, WriteRequestCallback, state);
        }

        // Used to send a GET request to the server and receive a response.
        private HttpWebResponse RequestGet(HttpWebRequest request)
        {
            BuildRequest(request, FormMethod.Get);

            return (HttpWebResponse)request.GetResponse();
        }

        // Used to send a POST request to the server and receive a response.
        private HttpWebResponse RequestPost(HttpWebRequest request, string postQueryString)
        {
            BuildRequest(request, FormMethod.Post);

            request.ContentType = "application/x-www-form-urlencoded";
            // ASCII is enough here since the query string is URL-encoded.
            var postBytes = new ASCIIEncoding().GetBytes(postQueryString);

            // ContentLength must be set before the request stream is opened.
            request.ContentLength = postBytes.Length;

            // Write the post data.
            using (var postDataStream = request.GetRequestStream())
            {
                postDataStream.Write(postBytes, 0, postBytes.Length);
            }

            return (HttpWebResponse)request.GetResponse();
        }

        // Used for passing the state info to the various call-backs.
        // It will contain various info required to recieve and send data from and to the server.
        private class RequestState
        {
            public RequestState()
            {
                // A 1024-byte buffer is reused for every chunk read by ReadResponseCallback.
                ReadBuffer = new Byte[1024];
                Data = new StringBuilder();
            }

            public StringBuilder Data { get; set; }

            public Decoder Decoder { get; set; }

            public string QueryString { get; set; }

            public byte[] ReadBuffer { get; set; }

            public HttpWebRequest Request { get; set; }

            public Stream RequestStream { get; set; }

            public HttpWebResponse Response { get; set; }

            public Stream ResponseStream { get; set; }

            public object UserState { get; set; }

            public byte[] WriteBuffer { get; set; }
        }

        private void ResponseCallback(IAsyncResult result)
        {
            var state = (RequestState)result.AsyncState;

            // EndGetResponse throws on HTTP errors; NavigateCompleted then carries the error.
            try
            {
                state.Response = (HttpWebResponse)state.Request.EndGetResponse(result);
            }
            catch (WebException exception)
            {
                var handler = NavigateCompleted;
                if (handler != null)
                {
                    handler(this, new NavigateCompletedEventArgs(exception, false, state.UserState, null));
                }
                return;
            }
            // The response's charset chooses the decoder, as it does for a synchronous page.
            state.Decoder = ResponseInfo.GetTextEncoding(state.Response).GetDecoder();
            state.ResponseStream = state.Response.GetResponseStream();

            state.ResponseStream.BeginRead(state.ReadBuffer, 0, state.ReadBuffer.Length, ReadResponseCallback, state);
        }

        private void WriteRequestCallback(IAsyncResult result)
        {
            var state = (RequestState)result.AsyncState;

            state.RequestStream.EndWrite(result);
            // The request stream has to be closed before the response can be obtained.
            state.RequestStream.Close();

            // Read the result stream asyncronly.
            state.Request.BeginGetResponse(ResponseCallback, state);
        }

        /// <summary>
        /// Gets or sets the accepted formats.
        /// </summary>
        /// <value>The accepted formats.</value>
        public string AcceptedFormats
        {
            get { return acceptedFormats; }
            set { acceptedFormats = value; }
        }

        /// <summary>
        /// Gets or sets the cookies.
        /// </summary>
        /// <value>The cookies.</value>
        public CookieContainer Cookies
        {
            get { return cookies; }
            set { cookies = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [expect100 continue].
        /// </summary>
        /// <value><c>true</c> if [expect100 continue]; otherwise, <c>false</c>.</value>
        public static bool Expect100Continue
        {
            // This is a process-wide ServicePointManager setting, shared by every browser and
            // every request.
            get { return ServicePointManager.Expect100Continue; }
            set { ServicePointManager.Expect100Continue = value; }
        }

        /// <summary>
        /// Gets the page.
        /// </summary>
        /// <value>The page.</value>
        public WebPage Page
        {
            get
            {
                // Null until a synchronous navigation or multipart post has finished.
                if (responseInfo == null)
                {
                    return null;
                }

                return responseInfo.Page;
            }
        }

        /// <summary>
        /// Gets or sets the proxy.
        /// </summary>
        /// <value>The proxy.</value>
        public WebProxy Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }

        /// <summary>
        /// Gets the response info from the most recent navigation.
        /// </summary>
        /// <value>The response info from the most recent navigation.</value>
        public ResponseInfo ResponseInfo
        {
            get { return responseInfo; }
        }

        /// <summary>
        /// Gets or sets the time out.
        /// </summary>
        /// <value>The time out.</value>
        public TimeSpan TimeOut
        {
            get { return timeOut; }
            set { timeOut = value; }
        }

        /// <summary>
        /// Gets the URL of the response from the most recent navigation.
        /// </summary>
        /// <value>The URL of the page that was successfully navigated to.</value>
        public Uri Url
        {
            get
            {
                if (responseInfo == null)
                {
                    return null;
                }

                // Gives the final url after redirects.
                return responseInfo.ResponseUri;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use proxy].
        /// </summary>
        /// <value><c>true</c> if [use proxy]; otherwise, <c>false</c>.</value>
        public bool UseProxy
        {
            get { return useProxy; }
            set { useProxy = value; }
        }

        /// <summary>
        /// Gets or sets the user agent.
        /// </summary>
        /// <value>The user agent.</value>
        public string UserAgent
        {
            get { return userAgent; }
            set { userAgent = value; }
        }
    }
}
