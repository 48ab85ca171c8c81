/*
 * Carries a stamping request deserialized from the client's JSON body. page, left and top place a
 * single stamp; startPage and endPage bound a page range; padding and postion are passed through
 * for the cross-page seal. Keys absent from the JSON leave their properties at zero.
 */
namespace eSealsClientService.Entity
{
    class StampParams
    {
        private int m_SealId;
        private int m_Page;
        private float m_Left;
        private float m_Top;
        private int m_startPage;
        private int m_endPage;
        private int m_padding;
        private int m_postion;

        public int sealId { get { return this.m_SealId; } set { this.m_SealId = value; } }
        public int page { get { return this.m_Page; } set { this.m_Page = value; } }
        public float left { get { return this.m_Left; } set { this.m_Left = value; } }
        public float top { get { return this.m_Top; } set { this.m_Top = value; } }
        public int startPage { get { return m_startPage; } set { m_startPage = value; } }
        public int endPage { get { return m_endPage; } set { m_endPage = value; } }
        public int padding { get { return m_padding; } set { m_padding = value; } }
        public int postion { get { return m_postion; } set { m_postion = value; } }
    }
}
