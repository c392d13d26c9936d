using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Raltador.Loader;
using Xunit;

// The loader reads JAVA_HOME and RALTADOR_UPDATE_SERVER from the process, so tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BootstrapTests
{
    private static readonly string StubJavaExe = "exec \"" + Sandbox.StubJava + "/bin/java.exe\" \"$@\"";

    [Fact]
    public async Task BundledJavaIsUsedWithoutAskingTheMirror()
    {
        // useSystemJava is false here, so the test relies on the runtime folder made on the next
        // line rather than on JAVA_HOME.
        using var box = new Sandbox(c => Sandbox.Serve(c, Sandbox.SignedJar), false);
        // Both java.exe and javaw.exe of this runtime forward to the stub JRE.
        box.Runtime("liberica-21.0.13.1-full-x64", StubJavaExe, StubJavaExe);
        await box.Run();
        // Each request is recorded as path, space and If-None-Match value. One bare launcher
        // request shows that no Java archive was fetched.
        Assert.Equal(new[] { "/Raltador.jar " }, box.Requests);
    }

    [Fact]
    public async Task LauncherIsDownloadedOnceThenTakenFromTheCacheOn304()
    {
        using var box = new Sandbox(c =>
        {
            // The second run sends back the ETag from the first answer. A bodyless 304 must make
            // the loader keep its cached jar.
            if (c.Request.Headers["If-None-Match"] == "\"1\"") { c.Response.StatusCode = 304; c.Response.Close(); }
            else Sandbox.Serve(c, Sandbox.SignedJar);
        });
        await box.Run();
        // launcher.rev holds the ETag on its first line and the launcher's hash on its second.
        Assert.Equal(new[] { "\"1\"", Bootstrap.Hash(box.Bootstrap.Launcher) }, File.ReadAllLines(Path.Combine(box.Root, "launcher.rev")));
        Assert.Contains("Подписанный лаунчер обновлён", box.Log);
        // Kept so the check after the 304 run can show that the file was not rewritten.
        var written = File.GetLastWriteTimeUtc(box.Bootstrap.Launcher);
        await box.Run();
        Assert.Equal(new[] { "/Raltador.jar ", "/Raltador.jar \"1\"" }, box.Requests);
        Assert.Contains("Лаунчер взят из проверенного локального кеша.", box.Log);
        Assert.Equal(written, File.GetLastWriteTimeUtc(box.Bootstrap.Launcher));
    }

    [Fact]
    public async Task LaunchStartsTheLauncherAndReportsTheLastStep()
    {
        using var box = new Sandbox(c => Sandbox.Serve(c, Sandbox.SignedJar));
        await box.Run(true);
        Assert.Contains("Запускаем лаунчер, PID", box.Log);
        // The final progress report must be step 3 at 100 percent.
        Assert.Equal(new[] { 3, 100 }, new[] { box.Updates.Last().Step, box.Updates.Last().Percent.Value });
    }

    [Fact]
    public async Task JournalIsStartedAfreshOnceOver128KiB()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(box.Root);
        // 131073 bytes is one past 128 KiB (131072), so the next run must start a new journal.
        File.WriteAllText(box.Bootstrap.LogFile, new string('x', 131073));
        // An already-cancelled token stops the run after its first journal line, so no network
        // answer is needed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => box.Run(token: new CancellationToken(true)));
        Assert.EndsWith("  Подготовка запуска" + Environment.NewLine, box.Log);
        Assert.DoesNotContain("x", box.Log);
    }

    [Fact]
    public async Task IncompatibleJavaIsPassedOverAndAnUnreachableMirrorFails()
    {
        using var box = new Sandbox();
        // This machine's Java 17, listed with the JavaFX modules, so that only java.base's version refuses it.
        var java17 = "java \"$@\" && printf 'javafx.%s@21\\n' graphics controls fxml web";
        Environment.SetEnvironmentVariable("JAVA_HOME", box.Runtime("java17", java17, java17));
        // Java 17 is refused and nothing listens on the server port, so fetching Java ends in this
        // IOException.
        var error = await Assert.ThrowsAsync<IOException>(() => box.Run());
        Assert.Equal("Не удалось загрузить Java с сервера Raltador. Попробуй ещё раз.", error.Message);
    }

    [Fact]
    public async Task JavaArchiveWithAnotherHashIsRefused()
    {
        var archive = File.ReadAllBytes(Path.Combine(Sandbox.Repo, "stubs", "out", "www", "java", Bootstrap.JavaFile));
        using var box = new Sandbox(c => Sandbox.Serve(c, archive), false);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => box.Run());
        Assert.Equal("Контрольная сумма Java не совпала. Повтори загрузку.", error.Message);
        // Only the launcher folder and the journal remain in Root, so the refused archive was
        // neither kept nor unpacked. Ordinal ordering keeps the comparison stable.
        Assert.Equal(new[] { "launcher", "loader.log" }, Directory.GetFileSystemEntries(box.Root).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public async Task UnsignedOrChangedLauncherIsRefusedAndTheOldOneKept()
    {
        // The plain build output jar carries no signature.
        var unsigned = File.ReadAllBytes(Path.Combine(Sandbox.Repo, "stubs", "out", "launcher.jar"));
        var changed = Sandbox.SignedJar.ToArray();
        using (var memory = new MemoryStream())
        {
            memory.Write(changed, 0, changed.Length);
            // leaveOpen is true so that memory is still usable after the archive is disposed,
            // which is when the changed entry is written back.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Update, true))
            using (var entry = zip.GetEntry("Launcher.class").Open()) { entry.Seek(0, SeekOrigin.End); entry.WriteByte(0); }
            changed = memory.ToArray();
        }
        // Each body gets a fresh Sandbox with an existing local launcher that must survive the
        // refusal.
        foreach (var body in new[] { unsigned, changed })
        {
            using var box = new Sandbox(c => Sandbox.Serve(c, body));
            var old = System.Text.Encoding.UTF8.GetBytes("old launcher");
            Directory.CreateDirectory(Path.GetDirectoryName(box.Bootstrap.Launcher));
            File.WriteAllBytes(box.Bootstrap.Launcher, old);
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => box.Run());
            Assert.Equal("Подпись лаунчера не прошла проверку. Локальный файл сохранён.", error.Message);
            Assert.Equal(old, File.ReadAllBytes(box.Bootstrap.Launcher));
        }
    }

    [Fact]
    public async Task UnreachableServerFallsBackToTheLocalJarOnly()
    {
        // With no answer handler the server address is a closed port. With no local jar yet, the
        // connection error propagates.
        using var box = new Sandbox();
        await Assert.ThrowsAsync<HttpRequestException>(() => box.Run());
        // With a signed jar in place, the same unreachable server must lead to the local fallback
        // instead of an error.
        File.WriteAllBytes(box.Bootstrap.Launcher, Sandbox.SignedJar);
        await box.Run();
        Assert.Contains("Сервер обновлений недоступен. Используем локальную подписанную версию.", box.Log);
    }

    [Fact]
    public async Task OversizedOrShortDownloadIsRefused()
    {
        // Save refuses the announced size; a body that ends early is failed by Mono's HttpClient
        // itself, before Save counts it.
        foreach (var (answer, refusal) in new (Action<HttpListenerContext>, Type)[]
                 {
                     (c => Sandbox.Serve(c, new byte[0], 94371841), typeof(InvalidDataException)),
                     (c => Sandbox.Serve(c, Sandbox.SignedJar.Take(100).ToArray(), Sandbox.SignedJar.Length), typeof(IOException))
                 })
        {
            // Besides the exception type, the launcher folder must hold no files, so no partial
            // download is left behind.
            using var box = new Sandbox(answer);
            Assert.IsType(refusal, await Record.ExceptionAsync(() => box.Run()));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(box.Bootstrap.Launcher)));
        }
    }

    [Fact]
    public async Task LauncherThatExitsAtOnceFailsTheLaunch()
    {
        using var box = new Sandbox(c => Sandbox.Serve(c, Sandbox.SignedJar));
        // javaw.exe exits with code 1 to act as a launcher that dies at once, while java.exe still
        // answers through the stub.
        Environment.SetEnvironmentVariable("JAVA_HOME", box.Runtime("failing", StubJavaExe, "exit 1"));
        var error = await Assert.ThrowsAsync<IOException>(() => box.Run(true));
        Assert.Equal("Лаунчер завершился при запуске. Подробности в журнале лоадера.", error.Message);
        Assert.Contains("Код завершения лаунчера: 1", box.Log);
    }

    [Fact]
    public async Task CancelledRunIsNotTurnedIntoTheOfflineFallback()
    {
        var cancel = new CancellationTokenSource();
        // The handler cancels the token when the request arrives and never responds, so
        // cancellation happens mid-request.
        using var box = new Sandbox(c => cancel.Cancel());
        Directory.CreateDirectory(Path.GetDirectoryName(box.Bootstrap.Launcher));
        File.WriteAllBytes(box.Bootstrap.Launcher, Sandbox.SignedJar);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => box.Run(token: cancel.Token));
        // Cancellation must propagate as OperationCanceledException instead of being treated as a
        // network failure that falls back to the local jar.
        Assert.DoesNotContain("Сервер обновлений недоступен", box.Log);
    }

    [Fact]
    public void UnpackJavaRefusesAnEntryOutsideItsFolder()
    {
        using var box = new Sandbox();
        var archive = Path.Combine(box.Root, "java.zip");
        Directory.CreateDirectory(Path.Combine(box.Root, "unpack"));
        // An entry named ../outside.txt would resolve outside the unpack folder.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create)) zip.CreateEntry("../outside.txt");
        // UnpackJava is private and static, so it is reached through reflection, and its exception
        // arrives wrapped in TargetInvocationException.
        var unpack = typeof(Bootstrap).GetMethod("UnpackJava", BindingFlags.NonPublic | BindingFlags.Static);
        var error = Assert.Throws<TargetInvocationException>(() => unpack.Invoke(null, new object[] { archive, Path.Combine(box.Root, "unpack"), CancellationToken.None }));
        Assert.IsType<InvalidDataException>(error.InnerException);
        Assert.False(File.Exists(Path.Combine(box.Root, "outside.txt")));
    }
}
