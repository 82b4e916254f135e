/*
 * Builds a request from an engine, a command and three parameters, one of them a node with an
 * attribute, and prints its XML. It then loads a response, counts its Result nodes and prints two
 * trimmed values from the first one. Last, it prints Module.bug's offset for a path and the locale
 * check.
 */
using System;
using System.Xml;

// A caller of the library: builds a request, reads a response, and asks Module of a path.
class Program
{
    static unsafe void Main()
    {
        CSILRequest pRequest = new CSILRequest("urn:example:sil");
        pRequest.Engine = "Render";
        pRequest.Command = "Thumbnail";
        pRequest.AddParameter("File", "C:\\docs\\report.pdf");
        pRequest.AddParameter("Page", 1);
        XmlNode pSize = pRequest.CreateNode("Size");
        XmlAttribute pWidth = pRequest.CreateAttribute("width");
        pWidth.Value = "128";
        pSize.Attributes.Append(pWidth);
        pRequest.AddParameter(pSize);
        Console.WriteLine("Request: " + pRequest);

        CSILResponse pResponse = new CSILResponse();
        pResponse.LoadXml("<Response><Result><Status> OK </Status><Pages>12</Pages></Result></Response>");
        int iCount = pResponse.FindNodes("Result");
        Console.WriteLine("Response: " + iCount + " result, status " + pResponse.GetNodeValue(0, "Status")
            + ", " + pResponse.GetNodeValue(0, "Pages") + " pages");

        string strPath = "C:\\docs\\report.pdf";
        // fixed pins the string so that its characters keep their address while the routine reads
        // them as UTF-16 units.
        fixed (char* psz = strPath)
        {
            // This prints 8, the index just after the last backslash, where report.pdf begins.
            Console.WriteLine("Module.bug(\"" + strPath + "\"): file name at " + Module.bug((ushort*)psz));
        }
        Console.WriteLine("Module.IsLocaleJapanese(): " + Module.IsLocaleJapanese());
    }
}
