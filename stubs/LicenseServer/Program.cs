// Stand-in for the vendor's licence server, which cannot be had here. It listens on 127.0.0.1 only and answers
// every request with a refusal: it never grants, renews or sends a licence. Point the add-ins at it with
// SCHEDULELINK_LICENSE_SERVER=http://127.0.0.1:<port>/.
// Usage: dotnet LicenseServer.dll [port]   (default 5077)
using System.Globalization;
using System.Net;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5077;
using var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
listener.Start();
Console.WriteLine("License server stand-in listening on http://127.0.0.1:" + port + "/ (refuses everything)");

byte[] refusal = Encoding.UTF8.GetBytes(
    "refused\nOnline licensing is not available from this server: it grants, renews and sends no license.");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url?.AbsolutePath + " -> 503 refused");
    context.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
    context.Response.ContentType = "text/plain; charset=utf-8";
    context.Response.OutputStream.Write(refusal, 0, refusal.Length);
    context.Response.Close();
}
