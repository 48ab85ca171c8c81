// Stand-in for PdfSignControlLib, the seal device's COM control. The device (a USB key) is not rebuilt:
// it is the folder named by the environment variable ESEALS_DEVICE, where a seal is N.pfx (its certificate
// and private key, empty password) with its picture N.png beside it. The PDF work is real, with iTextSharp.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace PdfSignControlLib
{
    public class CSignUtilClass
    {
        private static string Device { get { return Environment.GetEnvironmentVariable("ESEALS_DEVICE"); } }

        // <seals><seal><id/><title/><sn/><image/><dpi/><cert/></seal>…</seals>, or "" where the device holds no seal.
        public string GetXMLSeals()
        {
            if (!Directory.Exists(Device))
                return "";
            XElement seals = new XElement("seals");
            foreach (string pfx in Directory.GetFiles(Device, "*.pfx"))
            {
                string id = Path.GetFileNameWithoutExtension(pfx);
                int n;
                if (!int.TryParse(id, out n) || !File.Exists(Path.ChangeExtension(pfx, ".png")))
                    continue;
                Seal seal = new Seal(id);
                seals.Add(new XElement("seal",
                    new XElement("id", n),
                    new XElement("title", seal.Cert.SubjectDN.GetValueList(X509Name.CN)[0]),
                    new XElement("sn", seal.Cert.SerialNumber.ToString(16).ToUpper()),
                    new XElement("image", Convert.ToBase64String(seal.Png)),
                    new XElement("dpi", seal.Dpi),
                    new XElement("cert", Convert.ToBase64String(seal.Cert.GetEncoded()))));
            }
            return seals.HasElements ? seals.ToString() : "";
        }

        // page is 0-based; left/top: points from the page's top-left corner to the picture's.
        public void StampSeal(string src, string dest, string sealId, int page, int left, int top)
        {
            Seal seal = new Seal(sealId);
            Sign(src, dest, seal, (reader, stamper) =>
            {
                Rectangle box = PageBox(reader, page + 1);
                float x = box.Left + left, y = box.Top - top - seal.Height;
                PdfSignatureAppearance sap = stamper.SignatureAppearance;
                sap.SetVisibleSignature(new Rectangle(x, y, x + seal.Width, y + seal.Height), page + 1, null);
                sap.Acro6Layers = true;
                sap.GetLayer(2).AddImage(seal.Picture, seal.Width, 0, 0, seal.Height, 0, 0);
            });
        }

        public void StampSealOfInvisible(string src, string dest, string sealId, int page, int left, int top)
        {
            Sign(src, dest, new Seal(sealId), (reader, stamper) => { });
        }

        // Cross-page seal: pages 1-based, inclusive; page startPage + i gets strip i of the picture at its right edge.
        public void StampQFSeal(string src, string dest, string sealId, int startPage, int endPage, int padding, int postion)
        {
            Seal seal = new Seal(sealId);
            Sign(src, dest, seal, (reader, stamper) =>
            {
                int count = endPage - startPage + 1;
                float strip = seal.Width / count;
                for (int i = 0; i < count; i++)
                {
                    Rectangle box = PageBox(reader, startPage + i);
                    PdfContentByte cb = stamper.GetOverContent(startPage + i);
                    PdfTemplate part = cb.CreateTemplate(strip, seal.Height);
                    part.AddImage(seal.Picture, seal.Width, 0, 0, seal.Height, -i * strip, 0);
                    cb.AddTemplate(part, box.Right - padding - strip, box.Top - postion - seal.Height);
                }
            });
        }

        // Pages 1-based, inclusive: the picture at left/top on each page, then one signature.
        public void StampSealOfMultiPage(string src, string dest, string sealId, int startPage, int endPage, int left, int top)
        {
            Seal seal = new Seal(sealId);
            Sign(src, dest, seal, (reader, stamper) =>
            {
                for (int p = startPage; p <= endPage; p++)
                {
                    Rectangle box = PageBox(reader, p);
                    stamper.GetOverContent(p).AddImage(seal.Picture, seal.Width, 0, 0, seal.Height, box.Left + left, box.Top - top - seal.Height);
                }
            });
        }

        // True when the document holds a signature and every signature verifies.
        public bool Verify(string path)
        {
            PdfReader reader = new PdfReader(path);
            AcroFields af = reader.AcroFields;
            bool verified = af.GetSignatureNames().Count > 0 && af.GetSignatureNames().All(name => af.VerifySignature(name).Verify());
            reader.Close();
            return verified;
        }

        // Reads src whole, lets draw add to it, signs it with the seal as an incremental update and writes dest.
        private static void Sign(string src, string dest, Seal seal, Action<PdfReader, PdfStamper> draw)
        {
            PdfReader reader = new PdfReader(File.ReadAllBytes(src));
            MemoryStream signedPdf = new MemoryStream();
            PdfStamper stamper = PdfStamper.CreateSignature(reader, signedPdf, '\0', null, true);
            stamper.SignatureAppearance.SetCrypto(seal.Key, seal.Chain, null, PdfSignatureAppearance.WincerSigned);
            draw(reader, stamper);
            stamper.Close();
            File.WriteAllBytes(dest, signedPdf.ToArray());
        }

        private static Rectangle PageBox(PdfReader reader, int page)
        {
            if (page < 1 || page > reader.NumberOfPages)
                throw new ArgumentOutOfRangeException("page", page, "The document has " + reader.NumberOfPages + " pages.");
            return reader.GetPageSize(page);
        }

        // A seal of the device: N.pfx and N.png; the picture's size in points is its pixel size × 72 / its dpi.
        private class Seal
        {
            public AsymmetricKeyParameter Key;
            public X509Certificate[] Chain;
            public X509Certificate Cert;
            public byte[] Png;
            public Image Picture;
            public int Dpi;
            public float Width, Height;

            public Seal(string id)
            {
                string path = Path.Combine(Device, id);
                Pkcs12Store store = new Pkcs12StoreBuilder().Build();
                using (FileStream pfx = File.OpenRead(path + ".pfx"))
                {
                    store.Load(pfx, new char[0]);
                }
                string alias = store.Aliases.First(store.IsKeyEntry);
                Key = store.GetKey(alias).Key;
                Chain = store.GetCertificateChain(alias).Select(entry => entry.Certificate).ToArray();
                Cert = Chain[0];
                Png = File.ReadAllBytes(path + ".png");
                Picture = Image.GetInstance(Png);
                Dpi = Picture.DpiX > 0 ? Picture.DpiX : 96;
                Width = Picture.Width * 72 / Dpi;
                Height = Picture.Height * 72 / Dpi;
            }
        }
    }
}
