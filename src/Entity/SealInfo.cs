/*
 * Holds one seal's data as parsed from the signing component's seal list. The constructor also
 * works out the image size. The picture arrives as a Base64 string, and the constructor decodes it
 * into a bitmap only to read its pixel width and height before releasing it. PixWidth and
 * PixHeight reflect the image given at construction and are not recomputed if SealPicture is set
 * later.
 */
using System;
using System.Drawing;
using System.IO;

namespace eSealsClientService.Entity
{
    class SealInfo
    {
        private int m_Id;
        private string m_Title;
        private string m_SealSN;
        private string m_SealPicture;
        private int m_PixWidth;
        private int m_PixHeight;
        private int m_Dpi;
        private string m_Cert;

        public int Id { get { return m_Id; } set { m_Id = value; } }
        public string Title { get { return m_Title; } set { m_Title = value; } }
        public string SealSerialNumber { get { return m_SealSN; } set { m_SealSN = value; } }
        public string SealPicture { get { return m_SealPicture;} set { m_SealPicture = value; } }
        public int PixWidth { get { return m_PixWidth; } set { m_PixWidth = value; } }
        public int PixHeight { get { return m_PixHeight; } set { m_PixHeight = value; } }
        public int dpi { get { return m_Dpi; } set { m_Dpi = value; } }
        public string certificate { get { return m_Cert; } set { m_Cert = value; } }

        public SealInfo(int id, string title, string sealSN, string sealPicture, int dpi, string cert)
        {
            m_Id = id;
            m_Title = title;
            m_SealSN = sealSN;
            m_SealPicture = sealPicture;
            m_Dpi = dpi;
            m_Cert = cert;
            // Text that is not valid Base64, or bytes that are not a readable image, make the
            // constructor throw, so no SealInfo exists for such a picture.
            byte[] bm = Convert.FromBase64String(m_SealPicture);
            MemoryStream stream = new MemoryStream(bm);
            Bitmap bitmap = (Bitmap)Image.FromStream(stream);
            m_PixWidth = bitmap.Width;
            m_PixHeight = bitmap.Height;
            bitmap.Dispose();
            stream.Close();
        }
    }
}
