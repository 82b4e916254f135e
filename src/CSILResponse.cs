/*
 * Parses a response XML string and reads element text by tag. FindNodes records the matching
 * elements and returns their count, then GetNodeValue reads a child's trimmed text from one of
 * them by index.
 */
using System;
using System.Xml;

class CSILResponse
{
    private XmlDocument m_pXmlDoc;
    private XmlNodeList m_pNodeList;

    public CSILResponse()
    {
        m_pXmlDoc = new XmlDocument();
    }

    public void LoadXml(string pstrXml)
    {
        m_pXmlDoc.LoadXml(pstrXml);
    }

    public XmlNodeList GetNodes(string pstrTagName)
    {
        return m_pXmlDoc.GetElementsByTagName(pstrTagName);
    }

    public int FindNodes(string pstrTagName)
    {
        m_pNodeList = GetNodes(pstrTagName);

        return m_pNodeList.Count;
    }

    public string GetNodeValue(int index, string pstrTagName)
    {

        XmlDocument pXmlDoc = new XmlDocument();
        XmlNodeList pNodeList;
        String strRet = "";


        // Reparsing the chosen element alone limits the search to that element and its
        // descendants. FindNodes must have run first.
        pXmlDoc.LoadXml(m_pNodeList.Item(index).OuterXml);

        pNodeList = pXmlDoc.GetElementsByTagName(pstrTagName);

        if (pNodeList.Count > 0)
        {
            strRet = pNodeList.Item(0).InnerText.Trim();
        }

        return strRet;
    }

}
