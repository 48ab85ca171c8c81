using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using Xunit;

namespace eSealsClientService.Tests
{
    // Starts the built service as its users do, with a seal device folder of its own.
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A GUID makes the folder unique per fixture; Dispose deletes it with everything in it,
        /// including every PDF the tests create.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "eseals-" + Guid.NewGuid());
        public readonly string Device;
        /// <summary>
        /// Stays null when the start line does not arrive within the wait below.
        /// </summary>
        public string StartLine;
        private readonly Process m_Service;

        public ServiceFixture()
        {
            Device = Path.Combine(Folder, "device");
            Directory.CreateDirectory(Device);
            // Copies each seal file (N.pfx and N.png) from the build output, so tests can move or
            // empty the device without touching the build output.
            foreach (string seal in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device")))
            {
                File.Copy(seal, Path.Combine(Device, Path.GetFileName(seal)));
            }
            // The executable's path is quoted so a path with spaces stays one argument to mono.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eSealsClientService.exe") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The stub reads this variable on each call, so the service's seal device is this
            // fixture's own folder.
            info.EnvironmentVariables["ESEALS_DEVICE"] = Device;
            ManualResetEvent started = new ManualResetEvent(false);
            m_Service = Process.Start(info);
            m_Service.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("startService.start"))
                {
                    StartLine = e.Data;
                    started.Set();
                }
            };
            // Lines are read only from here on, so the handler attached above sees every line from
            // the first.
            m_Service.BeginOutputReadLine();
            // After 60 seconds the constructor goes on regardless, leaving StartLine null, so
            // StartPrintsResultAndListens fails instead of the fixture.
            started.WaitOne(60000);
        }

        public void Dispose()
        {
            m_Service.Kill();
            // Waits for the process to end, so the folder is deleted only after the service is
            // gone.
            m_Service.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// xUnit builds one ServiceFixture for every test in this class, so all of them share one
    /// service process and whichever file it last loaded.
    /// </summary>
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture m_Fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            m_Fixture = fixture;
        }

        // The whole response: status line, headers and body. The request goes out in one write.
        private static byte[] Send(string method, string url, string body = "")
        {
            // The port is fixed, so the service must listen on 5830.
            using (TcpClient client = new TcpClient("127.0.0.1", 5830))
            {
                NetworkStream stream = client.GetStream();
                // Content-Length counts UTF-8 bytes rather than characters: a body holding one
                // Chinese character counts 3.
                byte[] request = Encoding.UTF8.GetBytes(method + " " + url + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: "
                    + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
                stream.Write(request, 0, request.Length);
                stream.ReadTimeout = 60000;
                MemoryStream response = new MemoryStream();
                // CopyTo returns only when the server closes the connection; any single read that
                // waits over 60 seconds throws an IOException instead.
                stream.CopyTo(response);
                return response.ToArray();
            }
        }

        private static string Call(string method, string url, string body = "")
        {
            return Encoding.UTF8.GetString(Send(method, url, body));
        }

        private static string Body(string response)
        {
            // Everything after the first blank line; where there is none, IndexOf gives −1 and the
            // result starts at index 3.
            return response.Substring(response.IndexOf("\r\n\r\n") + 4);
        }

        // A new PDF of three A4 pages, loaded into the service.
        private string LoadNewPdf()
        {
            // Written inside the fixture folder, so Dispose removes it.
            string path = Path.Combine(m_Fixture.Folder, Guid.NewGuid() + ".pdf");
            using (FileStream file = new FileStream(path, FileMode.Create))
            {
                Document document = new Document(PageSize.A4);
                PdfWriter.GetInstance(document, file);
                document.Open();
                for (int page = 1; page <= 3; page++)
                {
                    document.NewPage();
                    document.Add(new Paragraph("Page " + page));
                }
                document.Close();
            }
            // The 200 check makes a failed load fail the calling test here, before any stamp is
            // tried.
            Assert.StartsWith("HTTP/1.1 200 OK", Call("GET", "/loadFile?path=" + path));
            return path;
        }

        /// <summary>
        /// The job becomes the URL path and stampParams, a JSON object, the request body.
        /// </summary>
        private static string Stamp(string job, string stampParams)
        {
            return Body(Call("POST", "/" + job, stampParams));
        }

        private static string Verify(string path)
        {
            return Body(Call("GET", "/verifyFile?file=" + path));
        }

        /// <summary>
        /// Lists the XObjects in the page's Resources, each resolved from its reference; a page
        /// with no XObject dictionary gives an empty list.
        /// </summary>
        private static List<PdfDictionary> XObjects(PdfReader reader, int page)
        {
            PdfDictionary xObjects = reader.GetPageN(page).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
            return xObjects == null ? new List<PdfDictionary>() : xObjects.Keys.Select(key => (PdfDictionary)xObjects.GetDirectObject(key)).ToList();
        }

        [Fact]
        public void StartPrintsResultAndListens()
        {
            Assert.Equal("startService.start result=True", m_Fixture.StartLine);
        }

        [Fact]
        public void PagesComeFromWebRoot()
        {
            // The site root and /index.html must both answer the same page.
            Assert.Contains("<title>电子签章</title>", Call("GET", "/"));
            Assert.Contains("<title>电子签章</title>", Call("GET", "/index.html"));
            Assert.StartsWith("HTTP/1.1 404 Not Found", Call("GET", "/missing.html"));
            Assert.StartsWith("HTTP/1.1 404 Not Found", Call("GET", "/readme.md"));
            Assert.StartsWith("HTTP/1.1 501 Not Implemented", Call("PUT", "/x"));
        }

        [Fact]
        public void LoadFileAnswersTheFileByGetAndPost()
        {
            string path = LoadNewPdf();
            byte[] file = File.ReadAllBytes(path);
            foreach (byte[] response in new[] { Send("GET", "/loadFile?path=" + path), Send("POST", "/loadFile", path) })
            {
                Assert.StartsWith("HTTP/1.1 200 OK", Encoding.UTF8.GetString(response));
                // The response must end with the file's exact bytes, so the headers before them
                // are skipped without being parsed.
                Assert.Equal(file, response.Skip(response.Length - file.Length));
            }
            string notes = Path.Combine(m_Fixture.Folder, "notes.txt");
            File.WriteAllText(notes, "not a PDF");
            // A file that is not a PDF is refused with an error text in the body.
            Assert.Equal("loadFile错误信息：只能加载PDF文档。", Body(Call("GET", "/loadFile?path=" + notes)));
        }

        [Fact]
        public void GetSealListsTheDeviceSeals()
        {
            JArray seals = JArray.Parse(Body(Call("GET", "/getSeal")));
            // Two seals, as many as the build's device folder holds.
            Assert.Equal(2, seals.Count);
            JToken first = seals.Single(seal => (int)seal["Id"] == 1), second = seals.Single(seal => (int)seal["Id"] == 2);
            Assert.Equal("示例公司公章", (string)first["Title"]);
            Assert.Equal(new[] { 120, 120, 144 }, new[] { (int)first["PixWidth"], (int)first["PixHeight"], (int)first["dpi"] });
            Assert.Equal(new[] { 160, 160, 96 }, new[] { (int)second["PixWidth"], (int)second["PixHeight"], (int)second["dpi"] });
        }

        [Fact]
        public void GetSealWithEmptyDeviceAsksForTheDevice()
        {
            // ESEALS_DEVICE still names the original path, so an empty folder is put there;
            // GetXMLSeals then finds no .pfx and returns "".
            string away = m_Fixture.Device + ".away";
            Directory.Move(m_Fixture.Device, away);
            Directory.CreateDirectory(m_Fixture.Device);
            try
            {
                Assert.Equal("未找到可用印章，请插入设备重试。", Body(Call("GET", "/getSeal")));
            }
            finally
            {
                Directory.Delete(m_Fixture.Device);
                Directory.Move(away, m_Fixture.Device);
            }
        }

        [Fact]
        public void StampFilePutsTheSealOnThePage()
        {
            string path = LoadNewPdf();
            Assert.Equal("success", Stamp("stampFile", "{\"sealId\":1,\"page\":2,\"left\":100,\"top\":100}"));
            Assert.Equal("success", Verify(path));
            // GetFieldPositions gives the page, the lower-left x and y, then the upper-right x and
            // y: on the 595 × 842 point A4 page x = 0 + 100 and y = 842 − 100 − 60 = 682, the top
            // edge at 742.
            PdfReader reader = new PdfReader(path);
            // Seal 1 is 120 px at 144 dpi: 60 points, its top-left corner 100 points from the page's.
            Assert.Equal(new float[] { 2, 100, 842 - 160, 160, 742 }, reader.AcroFields.GetFieldPositions(reader.AcroFields.GetSignatureNames()[0]));
        }

        [Fact]
        public void StampInvisibleSignsAndDrawsNothing()
        {
            string path = LoadNewPdf();
            Assert.Equal("success", Stamp("stampInvisible", "{\"sealId\":1}"));
            Assert.Equal("success", Verify(path));
            PdfReader reader = new PdfReader(path);
            Assert.Single(reader.AcroFields.GetSignatureNames());
            // The test PDF's text pages have no XObjects, so any XObject here would have been
            // drawn by the stamp.
            Assert.All(Enumerable.Range(1, 3), page => Assert.Empty(XObjects(reader, page)));
        }

        [Fact]
        public void StampQFSealPutsAStripOnEachPage()
        {
            string path = LoadNewPdf();
            Assert.Equal("success", Stamp("stampQFSeal", "{\"sealId\":2,\"startPage\":1,\"endPage\":3,\"padding\":0,\"postion\":200}"));
            Assert.Equal("success", Verify(path));
            // Each page must hold exactly one XObject, the template, with bbox 0 0 40 120; the
            // picture is drawn inside the template's own resources, not the page's.
            PdfReader reader = new PdfReader(path);
            // Seal 2 is 160 px at 96 dpi: 120 points, a strip of 40 points on each of the three pages.
            Assert.All(Enumerable.Range(1, 3), page => Assert.Equal(new[] { 0f, 0, 40, 120 },
                XObjects(reader, page).Single().GetAsArray(PdfName.Bbox).ArrayList.Select(n => ((PdfNumber)n).FloatValue)));
        }

        [Fact]
        public void StampMultiPagePutsTheSealOnEachPage()
        {
            string path = LoadNewPdf();
            Assert.Equal("success", Stamp("stampMultiPage", "{\"sealId\":1,\"startPage\":1,\"endPage\":3,\"left\":50,\"top\":50}"));
            Assert.Equal("success", Verify(path));
            PdfReader reader = new PdfReader(path);
            // AddImage on the over content puts the picture itself into each page's resources as
            // an Image XObject.
            Assert.All(Enumerable.Range(1, 3), page => Assert.Contains(XObjects(reader, page), xObject => PdfName.Image.Equals(xObject.GetAsName(PdfName.Subtype))));
        }

        [Fact]
        public void VerifyPassesAfterTwoStamps()
        {
            string path = LoadNewPdf();
            Stamp("stampFile", "{\"sealId\":1,\"page\":1,\"left\":100,\"top\":100}");
            // The second stamp signs the first stamp's output as an incremental update, so the
            // first signature's bytes stay as signed; verification requires both to pass.
            Stamp("stampInvisible", "{\"sealId\":2}");
            Assert.Equal("success", Verify(path));
            // verifySign must accept the path both as a query parameter and as the POST body.
            Assert.Equal("success", Body(Call("GET", "/verifySign?file=" + path)));
            Assert.Equal("success", Body(Call("POST", "/verifySign", path)));
        }

        [Fact]
        public void VerifyFailsOnAnAlteredDocument()
        {
            string path = LoadNewPdf();
            Stamp("stampInvisible", "{\"sealId\":1}");
            byte[] file = File.ReadAllBytes(path);
            file[10] ^= 1; // a byte of the header's comment line, inside the signed range
            File.WriteAllBytes(path, file);
            // The changed byte no longer matches the digest of the signed range, so the check that
            // every signature verifies fails.
            Assert.Equal("fail", Verify(path));
        }

        [Fact]
        public void VerifyFailsOnAnUnsignedDocumentAndAnEmptyParameter()
        {
            // An unsigned document has no signatures, and the stub's Verify requires at least one.
            Assert.Equal("fail", Verify(LoadNewPdf()));
            Assert.Equal("fail,验证文档传入参数错误。", Body(Call("GET", "/verifySign?file=")));
        }

        [Fact]
        public void StampWithAnUnknownSealAnswersTheError()
        {
            LoadNewPdf();
            // The device folder has no 9.pfx; the answer must start with the job name followed by
            // the error label.
            Assert.StartsWith("stampFile错误信息：", Stamp("stampFile", "{\"sealId\":9,\"page\":1}"));
        }

        [Fact]
        public void JustSignAnswersSuccess()
        {
            // justSign is called with no parameters at all.
            Assert.Equal("success", Body(Call("GET", "/justSign")));
        }
    }
}
