using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Raltador.Loader;

/// <summary>
/// One loader run's world: a temporary Root and launcher folder, JAVA_HOME at the stand-in JRE
/// and RALTADOR_UPDATE_SERVER at an in-process HttpListener that answers as the test says, or
/// at a closed port when there is no answer. The progress reports are kept in Updates.
/// </summary>
internal sealed class Sandbox : IProgress<LoaderUpdate>, IDisposable
{
    internal static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
    internal static readonly string StubJava = Path.Combine(Repo, "stubs", "jre");
    internal static readonly byte[] SignedJar = File.ReadAllBytes(Path.Combine(Repo, "stubs", "out", "www", "Raltador.jar"));
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "raltador-" + Guid.NewGuid().ToString("N"));
    internal readonly Bootstrap Bootstrap;
    internal readonly List<string> Requests = new List<string>();
    internal readonly List<LoaderUpdate> Updates = new List<LoaderUpdate>();
    private readonly HttpListener listener = new HttpListener();

    internal Sandbox(Action<HttpListenerContext> answer = null, bool useSystemJava = true)
    {
        Bootstrap = new Bootstrap(Root, Path.Combine(Root, "launcher"), useSystemJava);
        Environment.SetEnvironmentVariable("JAVA_HOME", StubJava);
        var server = "http://127.0.0.1:" + FreePort() + "/";
        Environment.SetEnvironmentVariable("RALTADOR_UPDATE_SERVER", server);
        if (answer == null) return;
        listener.Prefixes.Add(server);
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                lock (Requests) Requests.Add(context.Request.Url.AbsolutePath + " " + context.Request.Headers["If-None-Match"]);
                answer(context);
            }
        });
    }

    internal string Log { get { return File.ReadAllText(Bootstrap.LogFile); } }

    internal Task Run(bool launch = false, CancellationToken token = default)
    {
        return Bootstrap.Run(this, token, launch);
    }

    public void Report(LoaderUpdate update) { lock (Updates) Updates.Add(update); }

    /// <summary>Answers with an ETag, the given Content-Length, and the body; a body shorter than
    /// announced ends with the connection closed.</summary>
    internal static void Serve(HttpListenerContext context, byte[] body, long? length = null)
    {
        context.Response.AddHeader("ETag", "\"1\"");
        context.Response.ContentLength64 = length ?? body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        if (body.Length == context.Response.ContentLength64) context.Response.Close();
        else context.Response.Abort();
    }

    /// <summary>Makes a runtime folder under Root whose bin holds java.exe and javaw.exe running
    /// the given shell lines.</summary>
    internal string Runtime(string name, string java, string javaw)
    {
        var home = Path.Combine(Root, name);
        Directory.CreateDirectory(Path.Combine(home, "bin"));
        File.WriteAllText(Path.Combine(home, "bin", "java.exe"), "#!/bin/sh\n" + java + "\n");
        File.WriteAllText(Path.Combine(home, "bin", "javaw.exe"), "#!/bin/sh\n" + javaw + "\n");
        Process.Start("chmod", "+x \"" + home + "/bin/java.exe\" \"" + home + "/bin/javaw.exe\"").WaitForExit();
        return home;
    }

    public void Dispose()
    {
        if (listener.IsListening) listener.Close();
        Bootstrap.Dispose();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string FindRepo(string folder)
    {
        return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
    }
}
