/*
 * Fetches a URL over HTTP, optionally through a proxy, and parses the body as XML into an
 * XDocument. A request is repeated only when the server answers with status 408, for at most three
 * attempts in all. Any other WebException is rethrown to the caller, including one that carries no
 * response, such as a timeout or a failed connection.
 */
using System;
using System.Xml.Linq;
using System.Net;
using System.IO;

namespace Data
{
    class HTTPRequest
    {
        public HTTPRequest() { }

        public XDocument InvokeRequest(string _url, Proxy _proxy=null)
        {
            XDocument doc=null;
            bool success = false;
            int maxRetries = 3;          
            do
            {
                HttpWebRequest wr = WebRequest.Create(_url) as HttpWebRequest;
                try
                {
                    if(_proxy!=null)
                        wr.Proxy = new System.Net.WebProxy(_proxy.Adres, _proxy.Port);
                    // Each attempt waits at most 4000 ms. When the time runs out, the WebException
                    // has no Response, so it is rethrown rather than retried.
                    wr.Timeout = 4000;                    
                    wr.ContentType = "application/xml";
                    wr.Accept = "application/xml";
                    using (HttpWebResponse resp = wr.GetResponse() as HttpWebResponse)
                    {
                        using (Stream s = resp.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(s))
                            {
                                string tmp = reader.ReadToEnd();
                                try
                                {
                                    // A body that is not valid XML is logged together with its
                                    // text and leaves doc null. The attempt still counts as a
                                    // success, so the caller gets null rather than an exception.
                                    doc = XDocument.Parse(tmp);
                                }
                                catch (Exception e)
                                {
                                    TError.Dump(e);
                                    if (tmp != null) TError.Dump(tmp);
                                }
                            }
                            success = true;
                        }
                    }
                }
                catch (WebException ex)
                {
                    if (wr != null)
                        wr.Abort();
                    HttpWebResponse webResp = ex.Response as HttpWebResponse;
                    if (webResp == null) throw ex;
                    if (webResp.StatusCode == HttpStatusCode.RequestTimeout)
                    {
                        // The first 408 drops the count to 2 and the second to 1, and both lead to
                        // a new attempt. The third makes it 0 and rethrows.
                        maxRetries--;
                        if (maxRetries == 0) throw ex;
                        continue;
                    }
                    else
                        throw ex;
                }
            } while (!success);




            return doc;
        }

    }
}
