// Stand-in for the exam server that SymeTo asks about a pen (ExamNetworkUtil.RequestMacInfoAsync).
// Usage: mono ExamServer.exe <port> <pens file>. It listens on 127.0.0.1 and answers
// GET /test/school/mac?mac=1a-2b-3c-4d-5e-6f&examId=E1 with the matching entry of the pens file
// (a JSON array of { "mac", "examId", "name" }) as JSON, else 404.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

public class ExamServer : IDisposable
{
    public const string MacPath = "/test/school/mac";
    private readonly HttpListener listener = new HttpListener();
    private readonly JArray pens;

    public ExamServer(int port, string pensFile)
    {
        pens = JArray.Parse(File.ReadAllText(pensFile));
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            var query = context.Request.QueryString;
            var pen = context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == MacPath
                ? pens.FirstOrDefault(p => string.Equals((string)p["mac"], query["mac"], StringComparison.OrdinalIgnoreCase)
                    && (string)p["examId"] == query["examId"])
                : null;
            var response = context.Response;
            response.StatusCode = pen == null ? 404 : 200;
            byte[] body = Encoding.UTF8.GetBytes(pen == null ? "" : pen.ToString());
            response.ContentType = "application/json";
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }

    public void Dispose() => listener.Close();

    static void Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: mono ExamServer.exe <port> <pens file>");
            Environment.Exit(2);
        }
        using (new ExamServer(int.Parse(args[0]), args[1]))
        {
            Console.WriteLine("exam server on http://127.0.0.1:" + args[0] + MacPath);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
