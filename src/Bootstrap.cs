/*
 * Prepares and starts a desktop launcher packaged as a Java archive. Run first finds a Java 21
 * runtime that lists JavaFX modules, downloading and unpacking a pinned archive under Root when
 * none qualifies, then refreshes the launcher jar and finally starts it. The jar download is
 * skipped when the ETag and SHA-256 pair stored in launcher.rev still matches, and each jar, fresh
 * or cached, must pass a verifier class embedded as a resource before it is used. All requests
 * share one HttpClient whose deadlines come from linked cancellation tokens, and downloads land in
 * randomly named .part files that finally blocks remove.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Raltador.Loader
{
    /// <summary>
    /// Owns the HttpClient released by Dispose; Root and Launcher fix where the runtime, stamp
    /// file, log and jar live for the life of the instance.
    /// </summary>
    internal sealed class Bootstrap : IDisposable
    {
        /// <summary>
        /// Rebuilt on each access, because UpdateServer reads the environment each time.
        /// </summary>
        internal static string LauncherUrl { get { return UpdateServer + "Raltador.jar"; } }
        internal const string JavaFile = "bellsoft-jre21.0.13.1+5-windows-amd64-full.zip";
        /// <summary>
        /// Lowercase hex, the same form Hash returns, so the two are compared with plain string
        /// equality.
        /// </summary>
        internal const string JavaHash = "8109f42fc763bb4b538ab88aaeeafa8aa57c5e6f98143430fb7d360dbb302e7a";
        /// <summary>
        /// Name of the runtime folder under Root; the unpacked top-level folder is renamed to it
        /// whatever the archive calls it.
        /// </summary>
        private const string JavaFolder = "liberica-21.0.13.1-full-x64";
        /// <summary>
        /// Escaping turns characters such as '+' in the file name into percent codes, so they reach
        /// the server literally.
        /// </summary>
        private static string JavaMirror { get { return UpdateServer + "java/" + Uri.EscapeDataString(JavaFile); } }
        // The update server's base URL, read like JAVA_HOME at the time of use.
        private static string UpdateServer { get { return Environment.GetEnvironmentVariable("RALTADOR_UPDATE_SERVER") ?? "https://updates.example/"; } }
        internal readonly string Root;
        internal readonly string Launcher;
        private readonly HttpClient http;
        /// <summary>
        /// When false, only the runtime under Root or a fresh download is considered.
        /// </summary>
        private readonly bool useSystemJava;

        internal string LogFile { get { return Path.Combine(Root, "loader.log"); } }

        internal Bootstrap(string root, string launcherDirectory, bool useSystemJava = true)
        {
            Root = root;
            Launcher = Path.Combine(launcherDirectory, "Raltador Launcher.jar");
            this.useSystemJava = useSystemJava;
            // The OR adds TLS 1.2 without disabling protocols already enabled, and this setting is
            // process-wide.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            http = new HttpClient(new HttpClientHandler { MaxAutomaticRedirections = 5 });
            // No client-wide timeout, because Request allows 15 seconds for headers and Save
            // allows 4 minutes for the body through their own tokens.
            http.Timeout = Timeout.InfiniteTimeSpan;
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Raltador-Portable-Loader/4.0");
        }

        internal async Task Run(IProgress<LoaderUpdate> progress, CancellationToken token, bool launch = true)
        {
            if (!Environment.Is64BitOperatingSystem) throw new NotSupportedException("Для этой версии лоадера нужна 64-битная Windows.");
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Path.GetDirectoryName(Launcher));
            // A log above 131072 bytes (128 KiB) is deleted, so each run after that starts a new
            // one.
            if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 131072) File.Delete(LogFile);
            Log("Подготовка запуска");

            var java = await FindJava(progress, token).ConfigureAwait(false);
            await UpdateLauncher(java, progress, token).ConfigureAwait(false);
            // Checked again so a cancel arriving during the final signature check does not start
            // the launcher.
            token.ThrowIfCancellationRequested();
            // With launch false the call only prepares the runtime and jar.
            if (!launch) return;
            progress.Report(new LoaderUpdate(2, "Открываем Raltador Launcher", null));
            await Launch(java, token).ConfigureAwait(false);
            progress.Report(new LoaderUpdate(3, "Лаунчер запущен", 100));
        }

        private async Task<string> FindJava(IProgress<LoaderUpdate> progress, CancellationToken token)
        {
            progress.Report(new LoaderUpdate(0, "Ищем Java 21 с JavaFX", null));
            var bundled = Path.Combine(Root, JavaFolder, "bin", "java.exe");
            // The runtime under Root is preferred over system installations.
            if (await IsJavaCompatible(bundled, token).ConfigureAwait(false)) return bundled;

            if (useSystemJava)
            {
                var search = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BellSoft");
                // JAVA_HOME comes first, then subfolders matching "*21*" in the vendor directory.
                // Empty or relative entries are dropped, duplicates are removed, and the first
                // candidate that passes IsJavaCompatible wins.
                foreach (var candidate in new[]
                         {
                             Environment.GetEnvironmentVariable("JAVA_HOME")
                         }.Concat(Directory.Exists(search) ? Directory.GetDirectories(search, "*21*") : new string[0])
                         .Where(path => !string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path))
                         .Distinct())
                {
                    var java = Path.Combine(candidate, "bin", "java.exe");
                    if (await IsJavaCompatible(java, token).ConfigureAwait(false)) return java;
                }
            }

            var temp = TemporaryPath(Root);
            // The staging folder has a random name, so leftovers from an earlier run cannot
            // collide with it.
            var unpack = Path.Combine(Root, "java-staging-" + Guid.NewGuid().ToString("N"));
            try
            {
                try { await DownloadJava(temp, progress, token).ConfigureAwait(false); }
                catch (Exception e) when (IsNetworkError(e, token)) {
                    Log("Зеркало Java недоступно: " + e.Message);
                    throw new IOException("Не удалось загрузить Java с сервера Raltador. Попробуй ещё раз.", e);
                }
                // The archive is hashed before unpacking, so a corrupt or different file is never
                // extracted.
                if (Hash(temp) != JavaHash) throw new InvalidDataException("Контрольная сумма Java не совпала. Повтори загрузку.");
                progress.Report(new LoaderUpdate(0, "Распаковываем Java в папку пользователя", null));
                Directory.CreateDirectory(unpack);
                await Task.Run(() => UnpackJava(temp, unpack, token), token).ConfigureAwait(false);
                // Single throws if no top-level folder, or more than one, contains bin\java.exe.
                var extracted = Directory.EnumerateDirectories(unpack).Single(path => File.Exists(Path.Combine(path, "bin", "java.exe")));
                if (!await IsJavaCompatible(Path.Combine(extracted, "bin", "java.exe"), token).ConfigureAwait(false))
                    throw new InvalidDataException("Загруженная Java не запускается или не содержит JavaFX.");
                var destination = Path.Combine(Root, JavaFolder);
                // The existing folder is renamed aside, not deleted; reaching here means it failed
                // the check at the start of this method.
                if (Directory.Exists(destination)) Directory.Move(destination, destination + ".previous-" + Guid.NewGuid().ToString("N"));
                Directory.Move(extracted, destination);
                // bundled now points into the folder just moved into place.
                return bundled;
            }
            finally
            {
                DeleteTemporary(temp);
                if (Directory.Exists(unpack)) Directory.Delete(unpack, true);
            }
        }

        private static async Task<bool> IsJavaCompatible(string path, CancellationToken token)
        {
            if (!File.Exists(path)) return false;
            try
            {
                // Allows 10 seconds. A runtime that cannot run, exits non-zero or hangs makes
                // Execute throw IOException or Win32Exception, and the catches below turn that
                // into false.
                var text = await Execute(path, "--list-modules", 10000, token).ConfigureAwait(false);
                return text.Split('\n').Any(line => line.StartsWith("java.base@21", StringComparison.Ordinal)) &&
                       text.Contains("javafx.graphics@") && text.Contains("javafx.controls@") &&
                       text.Contains("javafx.fxml@") && text.Contains("javafx.web@");
            }
            catch (IOException) { return false; }
            catch (TimeoutException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return false; }
        }

        private async Task DownloadJava(string target, IProgress<LoaderUpdate> progress, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, JavaMirror))
            using (var response = await Request(request, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // 188743680 bytes is a 180 MiB ceiling for the archive.
                await Save(response, target, 188743680, 0, "Скачиваем Java 21 Full", progress, token).ConfigureAwait(false);
            }
        }

        private static void UnpackJava(string archive, string destination, CancellationToken token)
        {
            var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
            using (var zip = ZipFile.OpenRead(archive))
            {
                // Uncompressed sizes are summed before any file is written, capping the total at
                // 440401920 bytes (420 MiB).
                if (zip.Entries.Sum(entry => entry.Length) > 440401920L) throw new InvalidDataException("Архив Java превышает ожидаемый размер.");
                foreach (var entry in zip.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                    // Entries containing a colon or resolving outside the staging folder abort the
                    // whole extraction.
                    if (entry.FullName.Contains(":") || !target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Недопустимый путь в архиве Java.");
                    // An entry whose Name is empty ends in a slash and denotes a directory.
                    // ExtractToFile is called without overwrite, so a duplicate entry throws
                    // IOException.
                    if (entry.Name.Length == 0) Directory.CreateDirectory(target);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target); }
                }
            }
        }

        private async Task UpdateLauncher(string java, IProgress<LoaderUpdate> progress, CancellationToken token)
        {
            progress.Report(new LoaderUpdate(1, "Проверяем версию лаунчера", null));
            var stamp = Path.Combine(Root, "launcher.rev");
            // The stamp holds the ETag on its first line and the jar's hash on its second.
            var known = File.Exists(stamp) ? File.ReadAllLines(stamp) : new string[0];
            // The cache counts only if the jar on disk still hashes to the stored value, so a
            // changed jar is fetched in full.
            var cached = known.Length >= 2 && File.Exists(Launcher) && Hash(Launcher) == known[1];
            // The temporary file sits beside the jar, so the later File.Replace or File.Move works
            // within one folder.
            var temp = TemporaryPath(Path.GetDirectoryName(Launcher));
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, LauncherUrl))
                {
                    // If-None-Match is sent only for a valid cache; an unparsable or empty tag
                    // simply means a full download.
                    if (cached && System.Net.Http.Headers.EntityTagHeaderValue.TryParse(known[0], out var tag)) request.Headers.IfNoneMatch.Add(tag);
                    using (var response = await Request(request, token).ConfigureAwait(false))
                    {
                        if (response.StatusCode == HttpStatusCode.NotModified && cached)
                        {
                            await VerifyLauncher(java, Launcher, token).ConfigureAwait(false);
                            Log("Лаунчер взят из проверенного локального кеша.");
                            return;
                        }
                        else
                        {
                            response.EnsureSuccessStatusCode();
                            // 94371840 bytes is a 90 MiB ceiling for the jar.
                            await Save(response, temp, 94371840, 1, "Скачиваем лаунчер", progress, token).ConfigureAwait(false);
                            progress.Report(new LoaderUpdate(1, "Проверяем подпись Raltador", null));
                            await VerifyLauncher(java, temp, token).ConfigureAwait(false);
                            // Hashed before the move, while the file still exists under the
                            // temporary name.
                            var hash = Hash(temp);
                            token.ThrowIfCancellationRequested();
                            if (File.Exists(Launcher))
                            {
                                // Replaces the jar without a backup copy; an IOException is
                                // rewrapped with a message asking the user to close the launcher.
                                try { File.Replace(temp, Launcher, null); }
                                catch (IOException e) { throw new IOException("Не удалось обновить файл. Закрой открытый лаунчер и нажми «Повторить».", e); }
                            }
                            else File.Move(temp, Launcher);
                            // Written only after the jar is in place. When the response has no
                            // ETag the first line is empty, which TryParse rejects on the next
                            // run.
                            File.WriteAllLines(stamp, new[] { response.Headers.ETag == null ? "" : response.Headers.ETag.ToString(), hash });
                            Log("Подписанный лаунчер обновлён, SHA-256: " + hash);
                            return;
                        }
                    }
                }
            }
            catch (Exception e) when (IsNetworkError(e, token) && File.Exists(Launcher))
            {
            }
            finally { DeleteTemporary(temp); }
            await VerifyLauncher(java, Launcher, token).ConfigureAwait(false);
            Log("Сервер обновлений недоступен. Используем локальную подписанную версию.");
            progress.Report(new LoaderUpdate(1, "Используем локальную версию лаунчера", null));
        }

        private async Task VerifyLauncher(string java, string file, CancellationToken token)
        {
            // The verifier class is written to a fresh random folder because the java classpath
            // needs it on disk; the folder is removed afterwards.
            var check = Path.Combine(Root, "signature-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(check);
            try
            {
                using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("VerifyLauncher.class"))
                using (var target = File.Create(Path.Combine(check, "VerifyLauncher.class"))) source.CopyTo(target);
                // The verifier reports rejection by a non-zero exit. Execute turns that, or the
                // 18-second timeout, into IOException, which becomes InvalidDataException here.
                try { await Execute(java, "-cp " + Quote(check) + " VerifyLauncher " + Quote(file), 18000, token).ConfigureAwait(false); }
                catch (IOException e) { throw new InvalidDataException("Подпись лаунчера не прошла проверку. Локальный файл сохранён.", e); }
            }
            finally { Directory.Delete(check, true); }
        }

        private async Task<HttpResponseMessage> Request(HttpRequestMessage request, CancellationToken token)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                // With ResponseHeadersRead the 15-second limit covers only the wait for headers;
                // reading the body is bounded separately in Save.
                try { return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); throw new TimeoutException("Сервер загрузки не ответил вовремя."); }
            }
        }

        private static async Task Save(HttpResponseMessage response, string target, long limit, int step, string text, IProgress<LoaderUpdate> progress, CancellationToken token)
        {
            var expected = response.Content.Headers.ContentLength;
            // Content-Length must be positive and within limit. A missing header yields null, and
            // lifted comparisons with null are false, so it passes here.
            if (expected <= 0 || expected > limit) throw new InvalidDataException("Размер загрузки не соответствует ожидаемому.");
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(4));
                try
                {
                    progress.Report(new LoaderUpdate(step, text, 0));
                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                    {
                        var buffer = new byte[65536];
                        long read = 0;
                        int count;
                        var watch = Stopwatch.StartNew();
                        while ((count = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
                        {
                            read += count;
                            // The running total is checked before writing, so an oversized body
                            // never writes more than limit bytes.
                            if (read > limit) throw new InvalidDataException("Файл больше ожидаемого размера.");
                            await file.WriteAsync(buffer, 0, count, timeout.Token).ConfigureAwait(false);
                            // Progress is reported at most every 100 ms. Example: 47185920 of
                            // 94371840 bytes gives 47185920*100/94371840 = 50.
                            if (watch.ElapsedMilliseconds >= 100) { progress.Report(new LoaderUpdate(step, text, expected == null ? (int?)null : (int)(read * 100 / expected.Value))); watch.Restart(); }
                        }
                        // The byte count must equal Content-Length when one was sent, which
                        // catches truncated transfers.
                        if (read <= 0 || (expected != null && expected.Value != read)) throw new InvalidDataException("Загрузка прервалась. Файл получен не полностью.");
                    }
                }
                catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); throw new TimeoutException("Загрузка заняла слишком много времени."); }
            }
        }

        private async Task Launch(string java, CancellationToken token)
        {
            // javaw.exe from the same bin folder starts the jar without a console window.
            var javaw = Path.Combine(Path.GetDirectoryName(java), "javaw.exe");
            var start = new ProcessStartInfo(javaw, "-jar " + Quote(Launcher)) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(Launcher) };
            using (var process = Process.Start(start))
            {
                Log("Запускаем лаунчер, PID " + process.Id);
                // Watches about 3 seconds (20 polls of 150 ms). Exit code 0 or a still-running
                // process counts as success, and disposing the Process object leaves the launcher
                // running.
                for (int i = 0; i < 20; i++)
                {
                    if (process.HasExited)
                    {
                        if (process.ExitCode == 0) break;
                        Log("Код завершения лаунчера: " + process.ExitCode);
                        throw new IOException("Лаунчер завершился при запуске. Подробности в журнале лоадера.");
                    }
                    await Task.Delay(150, token).ConfigureAwait(false);
                }
            }
        }

        private static async Task<string> Execute(string exe, string arguments, int timeout, CancellationToken token)
        {
            var start = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Both pipes are drained from the start, so a child that fills stdout or stderr
                // cannot block while the loop waits.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                var watch = Stopwatch.StartNew();
                try
                {
                    // Polls every 80 ms; exceeding timeout throws IOException, and the finally
                    // block kills a process that is still running.
                    while (!process.HasExited)
                    {
                        if (watch.ElapsedMilliseconds >= timeout) throw new IOException("Java не ответила вовремя.");
                        await Task.Delay(80, token).ConfigureAwait(false);
                    }
                    var text = await error.ConfigureAwait(false);
                    // stderr becomes the exception message, so callers see Java's own error text.
                    if (process.ExitCode != 0) throw new IOException(text);
                    return await output.ConfigureAwait(false);
                }
                finally { if (!process.HasExited) process.Kill(); }
            }
        }

        private static bool IsNetworkError(Exception error, CancellationToken token)
        {
            // A cancelled token is never treated as a network failure, so cancellation is never
            // swallowed or rewrapped.
            return !token.IsCancellationRequested && (error is HttpRequestException || error is TimeoutException);
        }

        internal static string Hash(string path)
        {
            // Yields 64 lowercase hex characters without dashes, the form of JavaHash and of the
            // stamp file.
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        private static string Quote(string item) { return "\"" + item + "\""; }
        /// <summary>
        /// Random names keep parallel or leftover downloads apart.
        /// </summary>
        private static string TemporaryPath(string location) { return Path.Combine(location, Guid.NewGuid().ToString("N") + ".part"); }
        private static void DeleteTemporary(string path) { if (File.Exists(path)) File.Delete(path); }
        /// <summary>
        /// The lock serializes appends from concurrent tasks, and IOException is ignored so logging
        /// never fails a run.
        /// </summary>
        internal void Log(string message) { try { lock (this) File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine); } catch (IOException) { } }
        public void Dispose() { http.Dispose(); }
    }
}
