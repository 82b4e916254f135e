/*
 * Checks CSILRequest and CSILResponse through their public calls. It covers the exact XML a
 * request serialises to, and shows that setting an absent parameter changes nothing while ToXml
 * exposes the live document. It also checks that a response counts matching nodes and returns
 * trimmed child text for each node index.
 */
using System.Xml;
using Xunit;

public class CSILTests
{
    [Fact]
    public void RequestHoldsEngineCommandAndParametersInOrder()
    {
        CSILRequest pRequest = new CSILRequest("urn:sil");
        XmlNode pRange = pRequest.CreateNode("Range");
        XmlAttribute pFrom = pRequest.CreateAttribute("from");

        pRequest.Engine = "Pdf";
        pRequest.Command = "Open";
        pRequest.AddParameter("File", "a.pdf");
        pRequest.AddParameter("Page", 3);
        pFrom.Value = "1";
        pRange.Attributes.Append(pFrom);
        // The attribute is appended before the node is added, and it still shows up in the output
        // as from="1".
        pRequest.AddParameter(pRange);

        // The root alone carries the namespace; Engine and Command precede Parameters, and the
        // parameters keep the order they were added in.
        Assert.Equal("<Request xmlns=\"urn:sil\"><Engine>Pdf</Engine><Command>Open</Command><Parameters>"
            + "<File>a.pdf</File><Page>3</Page><Range from=\"1\" /></Parameters></Request>", pRequest.ToString());
    }

    [Fact]
    public void SetParameterValueChangesOnlyAParameterThatIsThere()
    {
        CSILRequest pRequest = new CSILRequest("urn:sil");
        pRequest.AddParameter("Page", 3);

        Assert.True(pRequest.SetParameterValue("Page", "4"));
        string strBefore = pRequest.ToString();
        Assert.Contains("<Page>4</Page>", strBefore);
        // A failed set returns false, and the whole string is compared so that any side change
        // would show.
        Assert.False(pRequest.SetParameterValue("Missing", "x"));
        Assert.Equal(strBefore, pRequest.ToString());

        // ToXml hands out the live document.
        pRequest.ToXml().DocumentElement.AppendChild(pRequest.CreateNode("Extra"));
        Assert.EndsWith("<Extra /></Request>", pRequest.ToString());
    }

    [Fact]
    public void ResponseGivesCountsAndTrimmedValuesInsideEachNode()
    {
        CSILResponse pResponse = new CSILResponse();
        pResponse.LoadXml("<Response><Item><Name> first </Name></Item>"
            + "<Item><Name>second</Name><Size>5</Size></Item></Response>");

        Assert.Equal(2, pResponse.GetNodes("Item").Count);
        Assert.Equal(2, pResponse.FindNodes("Item"));
        // " first " comes back trimmed.
        Assert.Equal("first", pResponse.GetNodeValue(0, "Name"));
        // Index 1 selects the second Item, so Size is looked up inside that node only.
        Assert.Equal("5", pResponse.GetNodeValue(1, "Size"));
        // The first item holds no Size, though the second does.
        Assert.Equal("", pResponse.GetNodeValue(0, "Size"));
    }
}
