// Stand-in for MSXML2, Windows' COM HTTP client (XMLHTTP and ServerXMLHTTP), which cannot be had
// here. Only the members that gartevo calls, in each spelling it calls them, since dynamic
// binding is case-sensitive. The requests are real, through System.Net.HttpWebRequest, so a
// proxy setting applies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MSXML2
{
    public class XMLHTTP
    {
        private string m_method;
        private string m_url;
        private bool m_async;
        private string m_user;
        private string m_password;
        private List<KeyValuePair<string, string>> m_headers = new List<KeyValuePair<string, string>>();
        protected int m_timeout = Timeout.Infinite;
        private HttpWebRequest m_request;
        private volatile int m_readyState = 0;
        private int m_status = 0;
        private string m_statusText = "";
        private byte[] m_body;
        private WebHeaderCollection m_responseHeaders;

        // Its method marked [DispId(0)] is called on each ready-state change after send.
        public object onreadystatechange { get; set; }

        public void open(string bstrMethod, string bstrUrl, bool varAsync, string bstrUser = null, string bstrPassword = null)
        {
            m_method = bstrMethod;
            m_url = bstrUrl;
            m_async = varAsync;
            m_user = bstrUser;
            m_password = bstrPassword;
            m_readyState = 1;
        }

        // As in MSXML, headers can only be set between open and send.
        public void setRequestHeader(string bstrHeader, string bstrValue)
        {
            if (m_readyState != 1)
                throw new InvalidOperationException("setRequestHeader needs open first");
            m_headers.Add(new KeyValuePair<string, string>(bstrHeader, bstrValue));
        }

        public void SetRequestHeader(string bstrHeader, string bstrValue)
        {
            setRequestHeader(bstrHeader, bstrValue);
        }

        public void send(object varBody = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(m_url);
            request.Method = m_method;
            request.Timeout = m_timeout;
            request.ReadWriteTimeout = m_timeout;
            if (m_user != null)
            {
                request.Credentials = new NetworkCredential(m_user, m_password);
            }
            foreach (var header in m_headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    request.ContentType = header.Value;
                else if (string.Equals(header.Key, "Referer", StringComparison.OrdinalIgnoreCase))
                    request.Referer = header.Value;
                else
                    request.Headers[header.Key] = header.Value;
            }
            m_request = request;
            // A body that is neither a string nor a byte array is sent empty in this stub. MSXML's
            // send also takes other body types, such as streams and DOM documents.
            byte[] body = varBody as byte[];
            if (varBody is string)
            {
                body = Encoding.UTF8.GetBytes((string)varBody);
            }
            if (m_async)
            {
                new Thread(() => Run(request, body)) { IsBackground = true }.Start();
            }
            else
            {
                Run(request, body);
            }
        }

        private void Run(HttpWebRequest request, byte[] body)
        {
            try
            {
                HttpWebResponse response;
                if (body != null && body.Length > 0)
                {
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex)
                {
                    // An HTTP error status is a response like another.
                    response = ex.Response as HttpWebResponse;
                    if (response == null)
                        throw;
                }
                var content = new MemoryStream();
                using (Stream stream = response.GetResponseStream())
                {
                    stream.CopyTo(content);
                }
                m_body = content.ToArray();
                m_responseHeaders = response.Headers;
                m_statusText = response.StatusDescription;
                m_status = (int)response.StatusCode;
                response.Close();
            }
            catch (Exception)
            {
                // A connection that fails: async, readyState 4 with status 0; sync, send throws.
                m_status = 0;
                if (!m_async)
                    throw;
            }
            // Only readyState 4 reaches onreadystatechange in this stub. MSXML's XMLHTTP also
            // steps through states 2 and 3 while the response arrives, calling back for each.
            ChangeReadyState(4);
        }

        private void ChangeReadyState(int state)
        {
            m_readyState = state;
            object callback = onreadystatechange;
            if (callback == null)
                return;
            foreach (MethodInfo method in callback.GetType().GetMethods())
            {
                var dispId = (DispIdAttribute)Attribute.GetCustomAttribute(method, typeof(DispIdAttribute));
                if (dispId != null && dispId.Value == 0)
                {
                    method.Invoke(callback, null);
                    return;
                }
            }
        }

        public void abort()
        {
            if (m_request != null)
            {
                m_request.Abort();
            }
            m_readyState = 0;
        }

        public int readyState
        {
            get { return m_readyState; }
        }

        public int ReadyState
        {
            get { return m_readyState; }
        }

        public int status
        {
            get { return m_status; }
        }

        public int Status
        {
            get { return m_status; }
        }

        public string StatusText
        {
            get { return m_statusText; }
        }

        public byte[] responseBody
        {
            get { return m_body; }
        }

        public byte[] ResponseBody
        {
            get { return m_body; }
        }

        // The body decoded with the charset that the response's Content-Type names, else UTF-8.
        public string responseText
        {
            get
            {
                if (m_body == null)
                    return "";
                Encoding encoding = Encoding.UTF8;
                string contentType = getResponseHeader("Content-Type");
                int at = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                if (at >= 0)
                {
                    string charset = contentType.Substring(at + 8).Split(';')[0].Trim().Trim('"');
                    encoding = Encoding.GetEncoding(charset);
                }
                return encoding.GetString(m_body);
            }
        }

        public string ResponseText
        {
            get { return responseText; }
        }

        public string getResponseHeader(string bstrHeader)
        {
            if (m_responseHeaders == null || m_responseHeaders[bstrHeader] == null)
                return "";
            return m_responseHeaders[bstrHeader];
        }

        public string GetAllResponseHeaders()
        {
            var all = new StringBuilder();
            if (m_responseHeaders != null)
            {
                foreach (string name in m_responseHeaders.AllKeys)
                {
                    all.Append(name + ": " + m_responseHeaders[name] + "\r\n");
                }
            }
            return all.ToString();
        }
    }

    public class ServerXMLHTTP : XMLHTTP
    {
        // Milliseconds, 0 for none. The request gets the four together.
        public void setTimeouts(int resolveTimeout, int connectTimeout, int sendTimeout, int receiveTimeout)
        {
            // ServerXMLHTTP applies each of the four limits to its own phase. This stub instead
            // adds them into one limit, used as both Timeout and ReadWriteTimeout, and any one
            // value of 0 or less makes the request unlimited.
            if (resolveTimeout > 0 && connectTimeout > 0 && sendTimeout > 0 && receiveTimeout > 0)
                m_timeout = resolveTimeout + connectTimeout + sendTimeout + receiveTimeout;
            else
                m_timeout = Timeout.Infinite;
        }
    }
}
