using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;


namespace PVHTTPProxyLib
{
    public class ProxiedResponse : ProxiedResponseBase
    {
        public static int DefaultResponseTimeOut { get { return 10000; } }
        public int ResponseTimeOut { get; set; }
        public ProxiedResponse(ProxyServer srv, ProxiedRequest pxrq)
            : base(srv, pxrq) { this.ResponseTimeOut = DefaultResponseTimeOut;  }
        public string GetResponse()
        {
            string sUrl = MakeUrl();

            // Create a request using the URL.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sUrl);

            // set a time out
            request.Timeout = ResponseTimeOut;

            // Execute the request
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                return ConvertResponseStream(response);
        }

        protected string ConvertResponseStreamUncompressed(HttpWebResponse Response)
        {
            string sResponse = null;
            Stream resStream = Response.GetResponseStream();
            using (StreamReader reader = new StreamReader(resStream))
            {
                sResponse = reader.ReadToEnd();
            }
            resStream.Close();

            return sResponse;
        }

        public string ConvertResponseStream(HttpWebResponse Response) 
        {
            // handle the response stream, decompressing as
            //   necessary.  we are returned a string.

            // doesn't work well with gzip compression at the server
            //   so to handle that case, we need to hand-roll the compression, if need be

            bool bCompressed = (Response.ContentEncoding != null && Response.ContentEncoding.Contains("gzip"));

            string sResponse = null;
            if (!bCompressed)
            {
                // normal consumption of page
                sResponse = ConvertResponseStreamUncompressed(Response);

            } else {
                // this is what Response.GetResponseStream gives us pre-compressed, 
                //  but this won't decompress it properly due to shortcuts taken
                //  in .Net proxy - thus, open it raw then do the decompress here

                Encoding encoding = Encoding.GetEncoding(Response.CharacterSet);
                Stream stmRaw = Response.GetResponseStream();

                using (Stream stmDcomp = new System.IO.Compression.GZipStream(stmRaw, System.IO.Compression.CompressionMode.Decompress, true)) 
                {
                    using ( var reader = new StreamReader(stmDcomp, encoding))
                    {
                        sResponse = reader.ReadToEnd();
                        stmDcomp.Close();  // not necessary for .Net stuff
                    }
                }

                // close the stream we opened
                stmRaw.Close();
            }

            return sResponse;
        }
    }
}
