/*
 * Builds an XML request whose Request root holds Engine, Command and Parameters elements, all in
 * the namespace given at construction. Callers set Engine and Command text and append parameter
 * elements. They can overwrite a value by tag name, then read the result as an XmlDocument or as
 * markup.
 */
using System.Xml;

class  CSILRequest
{
    private XmlDocument m_pXmlDoc;
    private string m_pstrNamespaceURI;
    private XmlNode m_pRequestNode, m_pEngineNode, m_pCommandNode, m_pParametersNode;

    public CSILRequest(string pstrNamespaceURI)
    {
        m_pXmlDoc = new XmlDocument();
        m_pstrNamespaceURI = pstrNamespaceURI;

        // Appending in this order fixes the serialized layout: Engine, then Command, then
        // Parameters under Request.
        m_pRequestNode = m_pXmlDoc.AppendChild(CreateNode("Request"));
        m_pEngineNode = m_pRequestNode.AppendChild(CreateNode("Engine"));
        m_pCommandNode = m_pRequestNode.AppendChild(CreateNode("Command"));
        m_pParametersNode = m_pRequestNode.AppendChild(CreateNode("Parameters"));
    }

    public string Command
    {
        set
        {
            m_pCommandNode.InnerText=value;  
        }
    }



    public string Engine
    {
        set
        {
            m_pEngineNode.InnerText = value;
        }
    }

    public XmlNode CreateNode(string pstrName)
    {
        return m_pXmlDoc.CreateNode(XmlNodeType.Element, pstrName, m_pstrNamespaceURI);	// ELEMENT(Tag)のみ
    }

    public  XmlAttribute CreateAttribute(string pstrName)
    {
        return m_pXmlDoc.CreateAttribute(pstrName);
    }

    /// <summary>
    /// The node must belong to this document, as one made by CreateNode does; a node from another
    /// XmlDocument makes AppendChild throw.
    /// </summary>
    public void AddParameter(XmlNode pXmlValue)
    {
        m_pParametersNode.AppendChild(pXmlValue);
    }

    public void AddParameter(string pstrName, int iValue)
    {
        // For example, name "Page" and value 3 become <Page>3</Page> under Parameters.
        AddParameter(pstrName, iValue.ToString());
    }

    public void AddParameter(string pstrName, string pstrValue)
    {
        XmlNode pXmlNew = m_pXmlDoc.CreateNode(XmlNodeType.Element, pstrName, m_pstrNamespaceURI);

        pXmlNew.InnerText = pstrValue;
        m_pParametersNode.AppendChild(pXmlNew);
    }

    public  bool SetParameterValue(string pstrName, string pstrValue)
    {
        XmlNodeList pNodeList;
        bool bSetFlag = false;

        // The search covers the whole document in document order, and only the first match is
        // changed; false means no element has that name.
        pNodeList = m_pXmlDoc.GetElementsByTagName(pstrName);
        if( pNodeList.Count > 0)
        {
            pNodeList.Item(0).InnerText = pstrValue;

            bSetFlag = true;
        }

        return bSetFlag;
    }

    public XmlDocument ToXml()
    {
        // Returns the live document, so edits made through it change this request too.
        return m_pXmlDoc;
    }

    public override string ToString()
    {
        return m_pXmlDoc.InnerXml;
    }
}
