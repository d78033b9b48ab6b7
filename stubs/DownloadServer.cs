// Stand-in for the product's download server, the host that UpdateChecker.DownloadBaseUrl names.
// An HttpListener on 127.0.0.1 that serves real files from a folder at the URLs that
// CheckForUpdateAsync builds: a request's path names a file under the folder, or a folder whose
// one file is the installer. Each file goes out with its name in Content-Disposition.
using System.Net;
using System.Net.Sockets;

namespace Stubs;

public sealed class DownloadServer : IDisposable
{
	private readonly HttpListener listener = new();
	private readonly string root;

	public string BaseUrl { get; }

	public DownloadServer(string root)
	{
		this.root = root;
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
		probe.Stop();
		listener.Prefixes.Add(BaseUrl);
		listener.Start();
		_ = Task.Run(Serve);
	}

	private async Task Serve()
	{
		while (listener.IsListening)
		{
			HttpListenerContext context;
			try { context = await listener.GetContextAsync(); }
			catch (Exception) { return; }
			string path = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
			if (Directory.Exists(path))
				path = Directory.GetFiles(path).FirstOrDefault() ?? path;
			if (File.Exists(path))
			{
				byte[] body = await File.ReadAllBytesAsync(path);
				context.Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(Path.GetFileName(path)));
				context.Response.ContentLength64 = body.Length;
				await context.Response.OutputStream.WriteAsync(body);
			}
			else
				context.Response.StatusCode = 404;
			context.Response.Close();
		}
	}

	public void Dispose() => listener.Close();
}
