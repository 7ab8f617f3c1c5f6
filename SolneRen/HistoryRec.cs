namespace SolneRen
{
    /// <summary>
    /// History Record ( Row_ )
    /// </summary>
    public class HistoryRec
    {
        #region public member for node info
        /// <summary>
        /// record of node InnerText array
        /// </summary>
        public string[] m_saNodeInfo;

        /// <summary>
        /// operation date
        /// </summary>
        public string m_szOpDate = string.Empty;

        /// <summary>
        /// operation date detail ( "5/31/2011 5:51:48 PM" )
        /// </summary>
        public string m_szOpDateDetail = string.Empty;
        
        /// <summary>
        /// flag for reinstallable
        /// </summary>
        public string m_szReInstallable = string.Empty;
        
        /// <summary>
        /// flag for hide
        /// </summary>
        public string m_szHide = string.Empty;

        /// <summary>
        /// downloaded file path
        /// </summary>
        public string m_szLocalFilePath = string.Empty;
        #endregion
    }
}
