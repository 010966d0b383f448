// Stand-in for the access-control server: SOAP Login and Execute at /MelmeTixService on 127.0.0.1:port
// (60001, or --port P) and the back channel on port + 1, answering from site.json (or --data FILE).
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SoapCore;
using SolvetorServer;

int port = 60001;
string data = Path.Combine(AppContext.BaseDirectory, "site.json");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port")
        port = int.Parse(args[i + 1]);
    else if (args[i] == "--data")
        data = args[i + 1];
}

var backChannel = new BackChannel(port + 1);
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.AddSoapCore();
builder.Services.AddSingleton(new MelmeTixService(Site.Load(data), backChannel));

var app = builder.Build();
((IApplicationBuilder)app).UseSoapEndpoint<MelmeTixService>("/MelmeTixService", new SoapEncoderOptions(), SoapSerializer.DataContractSerializer);
backChannel.Start();
Console.WriteLine("SolvetorServer stand-in: SOAP on http://127.0.0.1:{0}/MelmeTixService, back channel on port {1}", port, port + 1);
app.Run();
