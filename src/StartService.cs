/*
 * Runs a small HTTP server on the loopback address that lets a browser page load a PDF from disk,
 * list the seals held by the signing component, stamp or verify the loaded PDF, and fetch static
 * files from the WebRoot folder beside the executable. Main calls start, which binds the socket
 * and starts a listener thread; each accepted connection gets its own thread running
 * handleTheRequest. That method reads one request, picks an action by substring match on the URL,
 * and replies through sendResponse, which writes headers and body and then closes the socket. The
 * path chosen by loadFile is kept in m_LoadFilePath and reused by the stamping requests, so
 * loadFile has to come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using eSealsClientService.Entity;
using Newtonsoft.Json;
using System.Web;
using System.Collections;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CAPICOM;
using iTextSharp.text.pdf;
using PdfSignControlLib;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;

namespace eSealsClientService
{
    class StartService
    {
        #region 成员变量

        /// <summary>
        /// Set by start and cleared by stop; a second start while it is true returns at once, and
        /// the listener loop runs only while it stays true.
        /// </summary>
        private bool m_ServerRun;
        private Socket m_ServerSocket;
        /// <summary>
        /// Receive timeout in milliseconds, applied to the listening socket in start.
        /// </summary>
        private int m_TimeOut = 60000;
        /// <summary>
        /// Root folder for static files; the backslash-form request path is appended directly to
        /// it.
        /// </summary>
        private string m_ContentPath;
        private Encoding m_CharEncoder = Encoding.UTF8;
        /// <summary>
        /// Maps a file extension to the Content-Type header. Only extensions that are keys here are
        /// served. The dictionary uses the default case-sensitive comparer, so a request for
        /// "logo.PNG" is answered with not found.
        /// </summary>
        private Dictionary<string, string> m_Extensions = new Dictionary<string, string>()
                   { { "htm", "text/html" },
                     { "html", "text/html" },
                     { "svg", "text/html" },
                     { "xml","text/xml" },
                     { "txt","text/plain" },
                     { "css", "text/css" },
                     { "png", "image/png" },
                     { "gif", "image/gif" },
                     { "jpg", "image/jpg" },
                     { "jpeg", "image/jpeg" },
                     { "cur", "image/cur" },
                     { "ico", "image/ico" },
                     { "zip", "application/zip"},
                     { "js", "text/javascript" },
                     { "map", "text/plain" },
                     { "bcmap", "text/plain" },
                     { "properties", "application/l10n" }
                   };

        /// <summary>
        /// Rebuilt from scratch by every getSeal request and serialized as its reply; that request
        /// locks on this list while it works.
        /// </summary>
        private List<SealInfo> m_SealInfoList = new List<SealInfo>();
        /// <summary>
        /// Path of the PDF named by the last loadFile request. stampFile, stampInvisible,
        /// stampQFSeal and stampMultiPage all pass it as both source and destination, and every
        /// connection thread reads the same field.
        /// </summary>
        private String m_LoadFilePath;

        #endregion

        #region 公共行为

        public static void Main()
        {
            try
            {
                Console.WriteLine("Main start.\n");
                StartService ss = new StartService();
                Console.WriteLine("new StartService OK.");
                string currentPath = AppDomain.CurrentDomain.BaseDirectory;
                Console.WriteLine("currentPath=" + currentPath);
                // Content path is built by plain concatenation with a backslash, so it follows
                // Windows path form.
                bool res = ss.start(IPAddress.Parse("127.0.0.1"), 5830, 3000, currentPath + "\\WebRoot");
                Console.WriteLine("startService.start result=" + res);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
        }

        #endregion

        #region 函数
        /// <summary>
        /// Binds, listens and hands accepting to a new thread, then returns true without waiting.
        /// If creating, binding or listening throws, it returns false and m_ServerRun stays false,
        /// so a later call can try again.
        /// </summary>
        private bool start(IPAddress ipAddress, int port, int maxNOfCon, string contentPath)
        {
            Console.WriteLine("start ....");
            // Is the server running?
            if (m_ServerRun == true)
            {
                Console.WriteLine("m_ServerRun = " + m_ServerRun);
                return true;
            }

            // Let's start the service
            Console.WriteLine("try to new socket.");
            try
            {
                m_ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_ServerSocket.Bind(new IPEndPoint(ipAddress, port));
                m_ServerSocket.Listen(maxNOfCon);
                m_ServerSocket.ReceiveTimeout = m_TimeOut;
                //发送超时时长
                m_ServerSocket.SendTimeout = 12000;
                m_ServerRun = true;
                m_ContentPath = contentPath;
                Console.WriteLine("socket start ok.");
            }
            catch
            {
                Console.WriteLine("socket start failed.");
                return false;
            }

            // Accept loop: each client is handled on its own thread, so a slow request does not
            // hold up the next Accept. Exceptions from Accept are swallowed, and this is how the
            // loop ends after stop clears the flag and closes the socket.
            Thread thrListener = new Thread(new ThreadStart(() =>
            {
                while (m_ServerRun == true)
                {
                    try
                    {
                        Socket clientSocket = m_ServerSocket.Accept();
                        Thread thrHandler = new Thread(new ThreadStart(() =>
                        {
                            try
                            {
                                handleTheRequest(clientSocket);
                            }
                            catch (Exception)
                            {
                                // If handling throws before a reply is written, the connection is
                                // closed here so the client is not left waiting.
                                clientSocket.Close();
                            }
                        }));
                        thrHandler.Start();
                    }
                    catch
                    {
                    }
                }
            }));
            thrListener.Start();

            return true;
        }

        /// <summary>
        /// The flag is cleared before the socket is closed, so the Accept that fails because of the
        /// close finds the flag false and ends the loop instead of calling Accept again.
        /// </summary>
        private void stop()
        {
            // Is the server stoped?
            if (m_ServerRun == true)
            {
                // Let's kill the server
                m_ServerRun = false;
                try
                {
                    m_ServerSocket.Close();
                }
                catch
                {
                }
                m_ServerSocket = null;
            }
        }

        public delegate void ClientSocketDelegate(Socket clientSocket);
        /// <summary>
        /// Serves one request per connection from a single Receive of at most 10240 bytes, decoded
        /// as UTF-8. The method is the text before the first space; the URL runs from just after
        /// that space to one character before the last "HTTP". Named actions are tested in a fixed
        /// order by substring anywhere in the URL, so a URL containing both "loadFile" and
        /// "getSeal" runs loadFile. Anything else falls through to static file serving.
        /// </summary>
        private void handleTheRequest(Socket clientSocket)
        {
            Byte[] bReceive = new Byte[10240];
            int iRecCount = clientSocket.Receive(bReceive);
            String strReceived = m_CharEncoder.GetString(bReceive, 0, iRecCount);

            // Get request mehtod
            string httpCommand = strReceived.Substring(0, strReceived.IndexOf(" "));

            // Get requested url
            int start = strReceived.IndexOf(httpCommand) + httpCommand.Length + 1;
            // Example: for "GET /getSeal HTTP/1.1", start is 4 and the last "HTTP" is at index 13,
            // so length is 13 - 4 - 1 = 8 and url is "/getSeal".
            int length = strReceived.LastIndexOf("HTTP") - start - 1;
            string url = strReceived.Substring(start, length);

            string urlLoadFileFlag = "loadFile";

            if (url.IndexOf(urlLoadFileFlag) > -1)
            {
                byte[] fileContent = null;
                try
                {
                    Console.WriteLine("0.loadFile========>>加载文档");
                    string ext = "";
                    if (httpCommand.Equals("GET"))
                    {
                        // For GET the path is the text between the first and second '='. For
                        // example, "/loadFile?path=C%3A%5Ca.pdf" gives "C%3A%5Ca.pdf", which is
                        // decoded below to "C:\a.pdf".
                        ext = url.Split("=".ToCharArray())[1];
                    }
                    else
                    {
                        // For any other method the path is taken from the last line of the
                        // received text, which is the body.
                        ext = getStringParameter(strReceived);
                    }
                    m_LoadFilePath = ext;

                    m_LoadFilePath = HttpUtility.UrlDecode(m_LoadFilePath, System.Text.Encoding.GetEncoding("utf-8"));
                    //去掉#,合法文件名是不支持#的
                    m_LoadFilePath = m_LoadFilePath.Replace("#", "");
                    // The .pdf check ignores letter case and runs after URL decoding and '#'
                    // removal, so it applies to the exact path that is opened next.
                    if (!m_LoadFilePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("只能加载PDF文档。");
                    }
                    // FileShare.ReadWrite lets the file be opened even while another process holds
                    // it open for writing.
                    using (FileStream fs = new FileStream(m_LoadFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fileContent = new byte[fs.Length];
                        fs.Read(fileContent, 0, Convert.ToInt32(fs.Length));
                    }

                    // The raw PDF bytes go out as the body, labelled text/html with a UTF-8
                    // charset, like every other reply from this method.
                    sendResponse(clientSocket, fileContent, "200 OK", "text/html");
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Error loadFile: " + exc.Message);
                    // Every loadFile failure, whether a bad path, a non-PDF or an I/O error, uses
                    // the status line "404 Failed" with the message as body.
                    sendResponse(clientSocket, "loadFile错误信息：" + exc.Message, "404 Failed", "text/html");
                    return;
                }
                finally
                {
                    fileContent = null;
                }
            }
            else if (url.IndexOf("getSeal") > -1)
            {
                // Locking the list makes concurrent getSeal requests run one at a time, so one
                // request's Clear cannot interleave with another's Add or serialization.
                lock (m_SealInfoList)
                try
                {
                    Console.WriteLine("0.getSeal========>>获取印章");
                    m_SealInfoList.Clear();
                    CSignUtilClass iCSignUtil = new CSignUtilClass();
                    // The component returns the seals as XML. An empty result gets the same
                    // message as XML that contains no seal elements.
                    string strSeals = iCSignUtil.GetXMLSeals().ToString();
                    if (strSeals.Length <= 0)
                    {
                        throw new Exception("未找到可用印章，请插入设备重试。");
                    }
                    System.Xml.XmlDocument signDoc = new System.Xml.XmlDocument();
                    signDoc.LoadXml(strSeals);

                    // Every seal element anywhere in the document is read. Each one needs id,
                    // title, sn, image, dpi and cert children, and id and dpi must parse as
                    // integers. If any check fails, a missing child gives a null node or parsing
                    // throws, and the whole request fails.
                    System.Xml.XmlNodeList signList = signDoc.SelectNodes("//seal");
                    if (signList == null || signList.Count <= 0)
                    {
                        throw new Exception("未找到可用印章，请插入设备重试。");
                    }
                    for (int i = 0; i < signList.Count; i++)
                    {
                        string id = signList[i].SelectSingleNode("id").InnerText;
                        string title = signList[i].SelectSingleNode("title").InnerText;
                        string sn = signList[i].SelectSingleNode("sn").InnerText;
                        string image = signList[i].SelectSingleNode("image").InnerText;
                        string dpi = signList[i].SelectSingleNode("dpi").InnerText;
                        string cert = signList[i].SelectSingleNode("cert").InnerText;

                        // Constructing SealInfo decodes the image to measure it, so one unreadable
                        // image also fails the whole request.
                        SealInfo si = new SealInfo(int.Parse(id), title, sn, image, int.Parse(dpi), cert);
                        m_SealInfoList.Add(si);
                    }
                    // The JSON uses SealInfo's public property names: Id, Title, SealSerialNumber,
                    // SealPicture, PixWidth, PixHeight, dpi and certificate.
                    string jsonData = JsonConvert.SerializeObject(m_SealInfoList);
                    sendResponse(clientSocket, jsonData, "200 OK", "text/html");
                }
                catch (Exception exc)
                {
                    sendResponse(clientSocket, exc.Message??"", "404 Failed", "text/html");
                    return;
                }
                finally
                {
                }
            }
            else if (url.IndexOf("stampFile") > -1)
            {
                try
                {
                    string ext = getStringParameter(strReceived);
                    // The body arrives with its double quotes removed by getStringParameter;
                    // Json.NET accepts unquoted property names, so numeric fields still parse.
                    StampParams stampParams = Newtonsoft.Json.JsonConvert.DeserializeObject<StampParams>(ext);
                    string sealId = stampParams.sealId.ToString();
                    // Converts the client's 1-based page to 0-based: page 3 becomes 2. Page 0,
                    // including a missing page, stays 0.
                    int page = (stampParams.page - 1) >= 0 ? stampParams.page - 1 : stampParams.page;
                    // The cast truncates toward zero, so a left of 120.7 becomes 120.
                    int left = (int)stampParams.left;
                    int top = (int)stampParams.top;

                    string out_pdf = m_LoadFilePath + ".signed";

                    Console.WriteLine("1.stampFile========>>开始签章,原始路径：{0}，临时路径：", m_LoadFilePath, out_pdf);
                    PdfSignControlLib.CSignUtilClass iCSignUtil = new PdfSignControlLib.CSignUtilClass();
                    // The same path is passed as source and destination, so the loaded PDF is
                    // stamped in place.
                    iCSignUtil.StampSeal(m_LoadFilePath, m_LoadFilePath, sealId, page, left, top);
                    Console.WriteLine("1.stampFile========>>签章完成。");

                    //清除临时文件
                    ClearTempFile();

                    sendResponse(clientSocket, "success", "200 OK", "text/html");
                }
                catch (Exception exc)
                {
                    sendResponse(clientSocket, "stampFile错误信息：" + exc.Message, "404 Failed", "text/html");
                }
                finally { }
            }
            else if (url.IndexOf("stampInvisible") > -1)
            {
                try
                {
                    // Temporary te*.pdf files are cleared both before and after this stamp.
                    ClearTempFile();

                    string ext = getStringParameter(strReceived);
                    StampParams stampInvisible = Newtonsoft.Json.JsonConvert.DeserializeObject<StampParams>(ext);
                    string out_pdf = m_LoadFilePath + ".signed";
                    string sealId = stampInvisible.sealId.ToString();
                    // Same 1-based to 0-based page conversion as stampFile.
                    int page = (stampInvisible.page - 1) >= 0 ? stampInvisible.page - 1 : stampInvisible.page;
                    int left = (int)stampInvisible.left;
                    int top = (int)stampInvisible.top;

                    Console.WriteLine("2.stampInvisible========>>开始签章,原始路径：{0}，临时路径：", m_LoadFilePath, out_pdf);
                    PdfSignControlLib.CSignUtilClass iCSignUtil = new PdfSignControlLib.CSignUtilClass();
                    // Takes the same seal, page and position arguments as the visible stamp, but
                    // calls the component's invisible-stamp routine.
                    iCSignUtil.StampSealOfInvisible(m_LoadFilePath, m_LoadFilePath, sealId, page, left, top);
                    Console.WriteLine("2.stampInvisible========>>签章完成。");

                    ClearTempFile();
                    sendResponse(clientSocket, "success", "200 OK", "text/html");
                }
                catch (Exception exc)
                {
                    sendResponse(clientSocket, "加盖暗章错误信息：" + exc.Message, "404 Failed", "text/html");
                }
                finally { }
            }
            else if (url.IndexOf("stampQFSeal") > -1)
            {
                try
                {
                    ClearTempFile();

                    string ext = getStringParameter(strReceived);
                    StampParams stampQFSeal = Newtonsoft.Json.JsonConvert.DeserializeObject<StampParams>(ext);
                    string out_pdf = m_LoadFilePath + ".signed";
                    string sealId = stampQFSeal.sealId.ToString();
                    // The cross-page seal passes startPage and endPage as sent, with no 1-based
                    // conversion, together with padding and postion unchanged.
                    int startPage = stampQFSeal.startPage;
                    int endPage = stampQFSeal.endPage;
                    int padding = stampQFSeal.padding;
                    int postion = stampQFSeal.postion;

                    Console.WriteLine("3.stampQFSeal================>>开始盖骑缝章。");
                    PdfSignControlLib.CSignUtilClass iCSignUtil = new PdfSignControlLib.CSignUtilClass();
                    iCSignUtil.StampQFSeal(m_LoadFilePath, m_LoadFilePath, sealId, startPage, endPage, padding, postion);
                    Console.WriteLine("3.stampQFSeal================>>盖骑缝章完成。");

                    //清除临时文件
                    ClearTempFile();

                    sendResponse(clientSocket, "success", "200 OK", "text/html");
                }
                catch (Exception exc)
                {
                    sendResponse(clientSocket, "stampQFSeal错误信息：" + exc.Message, "404 Failed", "text/html");
                    return;
                }
            }
            else if (url.IndexOf("stampMultiPage") > -1)
            {
                try
                {
                    ClearTempFile();

                    string ext = getStringParameter(strReceived);
                    StampParams stampParams = Newtonsoft.Json.JsonConvert.DeserializeObject<StampParams>(ext);
                    string out_pdf = m_LoadFilePath + ".signed";
                    string sealId = stampParams.sealId.ToString();
                    // Unlike the single page in stampFile, this page range is not shifted by one;
                    // left and top are truncated to integers as in stampFile.
                    int startPage = stampParams.startPage;
                    int endPage = stampParams.endPage;
                    int left = (int)stampParams.left;
                    int top = (int)stampParams.top;

                    Console.WriteLine("1.stampFile========>>开始签章,原始路径：{0}，临时路径：", m_LoadFilePath, out_pdf);
                    PdfSignControlLib.CSignUtilClass iCSignUtil = new PdfSignControlLib.CSignUtilClass();

                    // Stamps the same position on each page of the range, writing back to the
                    // loaded file.
                    iCSignUtil.StampSealOfMultiPage(m_LoadFilePath, m_LoadFilePath, sealId, startPage, endPage, left, top);

                    Console.WriteLine("1.stampFile========>>签章完成。");

                    //清除临时文件
                    ClearTempFile();

                    sendResponse(clientSocket, "success", "200 OK", "text/html");
                }
                catch(Exception exc)
                {
                    sendResponse(clientSocket, "stampMultiPage错误信息：" + exc.Message, "404 Failed", "text/html");
                }
            }
            else if (url.IndexOf("verifyFile") > -1)
            {
                Console.WriteLine("calll verifyFile.");
                // Reads only the query value after the first '='. Without an '=' the indexing
                // throws outside any try, and the connection thread's handler then closes the
                // socket with no reply.
                string ext_name = url.Split("=".ToCharArray())[1];
                ext_name = HttpUtility.UrlDecode(ext_name, System.Text.Encoding.GetEncoding("utf-8"));
                verifySeal(ext_name, clientSocket);
                return;
            }
            else if (url.IndexOf("justSign") > -1)
            {
                try
                {
                    // Replies success without doing anything else.
                    sendResponse(clientSocket, "success", "200 OK", "text/html");
                }
                catch (Exception exc)
                {
                    sendResponse(clientSocket, exc.Message ?? "", "404 Failed", "text/html");
                }
                finally { }
            }
            else if (url.IndexOf("verifySign") > -1)
            {
                Console.WriteLine("calll verifySign.");
                string ext_name = "";
                // Takes the value from the query string for GET or from the body otherwise, the
                // same way loadFile does, and then decodes it.
                if (httpCommand.Equals("GET"))
                {
                    ext_name = url.Split("=".ToCharArray())[1];
                }
                else
                {
                    ext_name = getStringParameter(strReceived);
                }
                ext_name = HttpUtility.UrlDecode(ext_name, System.Text.Encoding.GetEncoding("utf-8"));
                verifySeal(ext_name, clientSocket);
                return;
            }

            // Let's parse the request to get url
            else if (httpCommand.Equals("GET") || httpCommand.Equals("POST"))
            {
                // Only GET and POST reach static serving. The query string is dropped here, and
                // any other method gets a 501 reply.
                url = url.Split(new char[]{'?'})[0];
            }
            
            else
            {
                notImplemented(clientSocket);
                return;
            }

            // Let's take the requested resource from folder 'WebRoot'
            url = url.Replace("/", "\\").Replace("\\..", "");
            while (url.IndexOf("\\..") > -1)
                url = url.Replace("\\..", "");
            // The extension is everything after the last '.'; for example, "\css\site.css" gives
            // "css". With no '.', LastIndexOf returns -1, start becomes 0, and the directory
            // branch is taken.
            start = url.LastIndexOf('.') + 1;
            //如果url最后部分包含小数点（.）,只读取想要的文件类型
            if (start > 0)
            {
                length = url.Length - start;
                string requestExtension = url.Substring(start, length);

                // Is the requested extension supported by this web server?
                if (m_Extensions.ContainsKey(requestExtension) == true)
                {
                    // Yes, supported. Send the content to client
                    if (File.Exists(m_ContentPath + url))
                        sendOkResponse(clientSocket, File.ReadAllBytes(m_ContentPath + url), m_Extensions[requestExtension]);
                    else
                        notFound(clientSocket);
                }
                else
                    notFound(clientSocket);
            }
            else
            //如果url最后部分不包含小数点（.）,则直接在这个目录的根下，搜索index.htm和index.html
            {
                // Adds a trailing backslash so index names are looked up inside the folder;
                // "\docs" becomes "\docs\" and the root "/" becomes "\".
                if (url.Substring(url.Length - 1, 1) != @"\")
                    url = url + @"\";
                // index.htm is preferred over index.html when both exist.
                if (File.Exists(m_ContentPath + url + "index.htm"))
                    sendOkResponse(clientSocket, File.ReadAllBytes(m_ContentPath + url + @"\index.htm"), "text/html");
                else if (File.Exists(m_ContentPath + url + "index.html"))
                    sendOkResponse(clientSocket, File.ReadAllBytes(m_ContentPath + url + @"\index.html"), "text/html");
                else
                    notFound(clientSocket);
            }
            return;
        }

        /// <summary>
        /// Asks the signing component to verify the given file. It always answers 200 OK, with body
        /// "success", "fail", or "fail," followed by the error message, so the page must read the
        /// body to learn the outcome. An empty fileId is reported as a failure through the
        /// exception path.
        /// </summary>
        private void verifySeal(String fileId, Socket clientSocket)
        {
            try
            {
                    bool verifyRes = true;
                    if (fileId.Length <= 0)
                    {
                        throw new Exception("验证文档传入参数错误。");
                    }

                    PdfSignControlLib.CSignUtilClass iCSignUtil = new PdfSignControlLib.CSignUtilClass();

                    verifyRes = iCSignUtil.Verify(fileId);
                    if (verifyRes == true)
                    {
                        sendResponse(clientSocket, "success", "200 OK", "text/html");
                    }
                    else
                    {
                        sendResponse(clientSocket, "fail", "200 OK", "text/html");
                    }
            }
            catch (Exception exc)
            {
                sendResponse(clientSocket, "fail," + exc.Message, "200 OK", "text/html");
                return;
            }
        }

        // Method that handle the requests for resources that has not implemented
        // In this web server
        private void notImplemented(Socket clientSocket)
        {
            sendResponse(clientSocket, "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head><body><h2>Evlania Simple Web Server</h2><div>501 - Method Not Implemented</div></body></html>",
                "501 Not Implemented", "text/html");
        }

        // Method that handles the requests for resources that cannot be found 
        // in this web server
        private void notFound(Socket clientSocket)
        {
            sendResponse(clientSocket, "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head><body><h2>Evlania Simple Web Server</h2><div>404 - Not Found</div></body></html>", "404 Not Found", "text/html");
        }

        // Method that prepare and send the HTTP response in the case
        // The client request can be handled by web server
        private void sendOkResponse(Socket clientSocket, Byte[] bContent, string contentType)
        {
            sendResponse(clientSocket, bContent, "200 OK", contentType);
        }

        /// <summary>
        /// Encodes the text as UTF-8, matching the charset that the header declares.
        /// </summary>
        private void sendResponse(Socket clientSocket, string strContent, string responseCode, string contentType)
        {
            Byte[] bContent = m_CharEncoder.GetBytes(strContent);
            sendResponse(clientSocket, bContent, responseCode, contentType);
        }

        /// <summary>
        /// Every reply in this class goes through here. It writes a minimal HTTP/1.1 response with
        /// the status line, a Content-Length equal to the body's byte count, Connection: close, and
        /// the content type followed by charset=utf-8. It then closes the socket, so each handled
        /// request gets at most one response. Errors while sending are swallowed.
        /// </summary>
        private void sendResponse(Socket clientSocket, Byte[] bContent, string responseCode, string contentType)
        {
            try
            {
                // Example: with code "200 OK" and the 7-byte body "success", the header carries
                // "Content-Length: 7".
                Byte[] bHeader = m_CharEncoder.GetBytes(
                                    "HTTP/1.1 " + responseCode + "\r\n" +
                                    "Server: Evlania Simple Web Server\r\n" +
                                    "Content-Length: " + bContent.Length.ToString() + "\r\n" +
                                    "Connection: close\r\n" +
                                    "Content-Type: " + contentType + ";" + "charset=utf-8\r\n\r\n");
                clientSocket.Send(bHeader);
                clientSocket.Send(bContent);
                //shutdown the Connection to let client know that we are done with it.
                clientSocket.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Splits on '\r' and '\n' as separate characters and keeps only the final piece, which is
        /// the text after the last line break, that is, the body's last line. All double quotes are
        /// removed from it. A request ending in a line break yields an empty string.
        /// </summary>
        private string getStringParameter(string strReceived)
        {
            string[] split = strReceived.Split("\r\n".ToCharArray());
            return split[split.Length - 1].Replace("\"", "");
        }

        private string itextSign(byte[] pdf)
        {
            return null;
        }

        /// <summary>
        /// Imports the given certificate through CAPICOM to get its thumbprint, then searches the
        /// current user's personal store for a certificate with an exactly equal thumbprint string.
        /// It returns the first match or null if none matches.
        /// </summary>
        private X509Certificate2 GetCertificate(string certificate)
        {
            //Open store.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            store.Open(OpenFlags.ReadOnly);

            //Get certificate collection.
            X509Certificate2Collection certs = store.Certificates;
            X509Certificate2 cert = null;

            Certificate temCert = new CAPICOM.Certificate();
            temCert.Import(certificate);


            foreach (X509Certificate2 c in certs)
            {
                if (c.Thumbprint == temCert.Thumbprint)
                {
                    cert = c;
                    break;
                }
            }

            return cert;
        }

        /// <summary>
        /// Builds a CMS SignedData over msg with .NET's SignedCms, including only the signer's end
        /// certificate; when detached is true, the content itself is left out. The encoding is then
        /// re-read with BouncyCastle, reduced to the first signer found, and re-encoded.
        /// ComputeSignature is called with silent set to false, so the platform may show UI to the
        /// user.
        /// </summary>
        private byte[] SignMsg(byte[] msg, X509Certificate2 signerCert, bool detached)
        {
            ContentInfo contentInfo = new ContentInfo(msg);
            SignedCms signedCms = new SignedCms(contentInfo, detached);
            CmsSigner cmsSigner = new CmsSigner(signerCert);
            cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;

            signedCms.ComputeSignature(cmsSigner, false);
            // Create and return signature.
            byte[] encodedData = signedCms.Encode();

            CmsSignedData cmsd = new CmsSignedData(encodedData);

            SignerInformationStore signers = cmsd.GetSignerInfos();
            SignerInformation tempSigner = null;
            foreach (SignerInformation signer in signers.GetSigners())
            {
                tempSigner = signer;
                break;
            }
            byte[] temp = tempSigner.GetSignature();

            IList<SignerInformation> certList = new List<SignerInformation>();
            certList.Add(tempSigner);

            // Rebuilds the signed data with a signer store that holds only the first signer taken
            // above.
            cmsd = CmsSignedData.ReplaceSigners(cmsd, new SignerInformationStore(certList));


            encodedData = cmsd.GetEncoded();


            return encodedData;

        }

        /// <summary>
        /// Opens the PDF bytes with iTextSharp and checks each named signature. It returns false at
        /// the first one whose PKCS#7 check fails, and true otherwise, including for a PDF with no
        /// signatures.
        /// </summary>
        private bool verify(byte[] pdf)
        {
            PdfReader reader = new PdfReader(pdf);
            AcroFields af = reader.AcroFields;
            IList<string> names = af.GetSignatureNames();
            foreach (string name in names)
            {
                PdfPkcs7 pkcs7 = af.VerifySignature(name);
                if (!pkcs7.Verify())
                {
                    reader.Close();
                    return false;
                }
            }
            reader.Close();
            return true;
        }

        /// <summary>
        /// 清除临时文件
        /// </summary>
        private static void ClearTempFile()
        {
            // Deletes the files in the TEMP directory that match te*.pdf, one at a time. An error
            // on one entry is ignored and the rest are still tried. If TEMP itself cannot be read,
            // the method ends silently.
            try
            {
                // 取得临时文件目录
                DirectoryInfo info = new DirectoryInfo(Environment.GetEnvironmentVariable("TEMP"));
                //查找是"te"开头，以".pdf"结尾的临时文件
                string[] entries = System.IO.Directory.GetFileSystemEntries(info.FullName, "te*.pdf");
                foreach (string strEntry in entries)
                {
                    try
                    {
                        // Directories matching the pattern fail this check and are left in place.
                        if (File.Exists(strEntry))
                        {
                            File.Delete(strEntry);
                            // Pumps the Windows message queue after each deletion.
                            System.Windows.Forms.Application.DoEvents();
                        }

                    }
                    catch (Exception)
                    {

                    }

                }
            }
            catch (Exception)
            {

            }

        }

        #endregion
    }
}
