// Stand-in for the integrator web service, which can't be had here. It knows no operation by name
// and keeps no state: for a POST on any path it parses the SOAP envelope (1.1 or 1.2), prints the
// first element of the Body with its children, and answers with a "<name>Response" element that
// carries the same children back. A body that is not XML or has no Body element gets a 400 fault.
using System.Xml;
using System.Xml.Linq;

XNamespace soap11 = "http://schemas.xmlsoap.org/soap/envelope/";

var app = WebApplication.CreateBuilder(args).Build();

app.Run(async context =>
{
    string path = context.Request.Path;
    if (!HttpMethods.IsPost(context.Request.Method))
    {
        context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
        return;
    }

    string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    XElement? envelope = null;
    string? problem = null;
    try
    {
        envelope = XDocument.Parse(body).Root;
    }
    catch (XmlException e)
    {
        problem = "The body is not XML: " + e.Message;
    }

    XElement? soapBody = envelope?.Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
    XElement? operation = soapBody?.Elements().FirstOrDefault();
    if (problem == null && operation == null)
    {
        problem = soapBody == null ? "The envelope has no Body element." : "The Body holds no element.";
    }

    XElement reply;
    if (operation == null)
    {
        Console.WriteLine($"{context.Request.Method} {path} 400 {problem}");
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        reply = Envelope(soap11, new XElement(soap11 + "Fault",
            new XElement("faultcode", "soap:Client"),
            new XElement("faultstring", problem)));
    }
    else
    {
        var fields = operation.Elements().Select(e => $"{e.Name.LocalName}={e.Value}");
        Console.WriteLine($"{context.Request.Method} {path} {operation.Name.NamespaceName} {operation.Name.LocalName} {string.Join(" ", fields)}");
        reply = Envelope(envelope!.Name.Namespace, new XElement(operation.Name.Namespace + (operation.Name.LocalName + "Response"),
            operation.Elements().Select(e => new XElement(e.Name, e.Value))));
    }

    context.Response.ContentType = "text/xml; charset=utf-8";
    await context.Response.WriteAsync(reply.ToString(SaveOptions.DisableFormatting));
});

app.Run();

static XElement Envelope(XNamespace soapNamespace, XElement content) =>
    new XElement(soapNamespace + "Envelope",
        new XAttribute(XNamespace.Xmlns + "soap", soapNamespace),
        new XElement(soapNamespace + "Body", content));
