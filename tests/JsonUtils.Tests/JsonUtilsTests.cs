/*
 * Tests the dynamic wrappers over JSON text, XML text and a Uri's HTTP response. The JSON case
 * checks member access, numeric conversion from strings, path indexers, null for missing names and
 * enumeration. The XML case checks attributes, repeated elements and text, and a DTD must be
 * refused. The Uri case is served by a local HttpListener.
 */
using System.Net;
using System.Text;
using System.Xml;
using JsonUtils;
using Xunit;

public class JsonUtilsTests
{
    [Fact]
    public void JsonIsReadThroughMembersIndexersAndEnumeration()
    {
        dynamic o = JsonObject.GetDynamicJsonObject("{\"name\":\"Ann\",\"age\":\"42\",\"ratio\":1.5,\"id\":\"10150146071791729\",\"items\":[{\"id\":1},{\"id\":2}],\"tags\":[\"a\",\"b\"]}");
        Assert.Equal("Ann", (string)o.name);
        // The age is stored as the string "42" but still casts to int.
        Assert.Equal(42, (int)o.age);
        Assert.Equal(1.5, (double)o.ratio);
        // This value is beyond the int range, so it has to be read as a long.
        Assert.Equal(10150146071791729L, (long)o.id);
        Assert.Equal(2, (int)o.items.Count);
        Assert.Equal(2, (int)o.items[1].id);
        // The string indexer takes a dotted path with an array index.
        Assert.Equal(1, (int)o["items[0].id"]);
        Assert.Null(o.missing);
        Assert.Null(o["missing"]);
        var tags = new List<object>();
        foreach (var t in o.tags) tags.Add(t);
        Assert.Equal(new object[] { "a", "b" }, tags);
    }

    [Fact]
    public void XmlAttributesRepeatedElementsAndText()
    {
        dynamic o = XmlObject.GetDynamicJsonObject("<root ver=\"x1\"><item>one</item><item>two</item><note lang=\"en\">hi</note></root>");
        Assert.Equal("x1", (string)o.ver);
        // Repeated elements become a list, text content is under Value, and attributes read as
        // members.
        Assert.Equal(2, (int)o.item.Count);
        Assert.Equal("two", (string)o.item[1].Value);
        Assert.Equal("en", (string)o.note.lang);
        Assert.Equal("hi", (string)o.note.Value);
    }

    [Fact]
    public void XmlWithDtdIsRefused()
    {
        // Even an internal entity declaration must cause an XmlException.
        Assert.Throws<XmlException>(() => XmlObject.GetDynamicJsonObject("<!DOCTYPE r [<!ENTITY e \"x\">]><r>&e;</r>"));
    }

    [Fact]
    public void UriReadsJsonFromServer()
    {
        var port = new Random().Next(20000, 40000);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener answers a single request with UTF-8 JSON that contains a non-ASCII
        // character, so decoding is checked as well.
        listener.BeginGetContext(ar =>
        {
            var ctx = listener.EndGetContext(ar);
            var body = Encoding.UTF8.GetBytes("{\"data\":[{\"name\":\"Zoë\"}]}");
            ctx.Response.OutputStream.Write(body);
            ctx.Response.Close();
        }, null);
        dynamic o = new Uri($"http://127.0.0.1:{port}/me").GetDynamicJsonObject();
        Assert.Equal("Zoë", (string)o.data[0].name);
    }
}
