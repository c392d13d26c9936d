/*
 * Runs a single-instance Windows Forms window that drives a Bootstrap object through three stages
 * (Java, launcher, launch) and shows its progress. Main takes a session-wide named mutex, builds
 * two data folders under local and roaming application data, and hands a Bootstrap for them to
 * LoaderWindow. The window starts Begin once shown. Begin's CancellationTokenSource in `operation`
 * doubles as the busy flag that OnFormClosing turns into a cancellation. Reports travel as
 * LoaderUpdate values through Progress<T> to ShowProgress, and failures go to the Bootstrap log,
 * which the Journal button displays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Path = System.IO.Path;

namespace Raltador.Loader;

internal static class Program
{
    /// <summary>
    /// Windows Forms and the message boxes need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // The Local\ prefix limits the mutex to the current logon session, so each user session
        // can run one loader.
        using var appLock = new Mutex(false, @"Local\Raltador.PortableLoader.v4");
        bool owned;
        try
        {
            // A zero timeout makes this a non-blocking check: a second instance fails at once
            // instead of waiting for the first to exit.
            owned = appLock.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The mutex was abandoned by a process that ended without releasing it; this thread
            // now owns it anyway, so the run continues.
            owned = true;
        }
        // Returning here, before the try, means ReleaseMutex in the finally only runs when this
        // thread actually holds the mutex.
        if (!owned)
        {
            MessageBox.Show("Лоадер Raltador уже запущен.", "Raltador", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var local = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Raltador", "Loader");
            var launcher = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Raltador", "launcher");
            // The Bootstrap lives until Application.Run returns, i.e. until the window closes, and
            // is disposed after that.
            using var bootstrap = new Bootstrap(local, launcher, true);
            Application.Run(new LoaderWindow(bootstrap, true));
        }
        finally { appLock.ReleaseMutex(); }
    }
}

/// <summary>
/// One progress report: Step indexes the three stage labels, with 3 meaning all stages are
/// finished.
/// </summary>
internal sealed class LoaderUpdate
{
    internal readonly int Step;
    internal readonly string Text;
    /// <summary>
    /// Null when the current stage has no measurable percentage; ShowProgress then uses a fixed
    /// position for the bar.
    /// </summary>
    internal readonly int? Percent;

    internal LoaderUpdate(int step, string text, int? percent = null)
    {
        Step = step;
        Text = text;
        Percent = percent;
    }
}

internal sealed class LoaderWindow : Form
{
    private static readonly Color Background = Color.FromArgb(24, 26, 32);
    private static readonly Color Header = Color.FromArgb(15, 16, 20);
    private static readonly Color Surface = Color.FromArgb(31, 34, 43);
    private static readonly Color Border = Color.FromArgb(53, 58, 71);
    private static readonly Color TextColor = Color.FromArgb(248, 248, 252);
    private static readonly Color Muted = Color.FromArgb(177, 184, 199);
    private static readonly Color Gold = Color.FromArgb(225, 181, 58);
    private static readonly Color Red = Color.FromArgb(255, 178, 168);

    private readonly Bootstrap bootstrap;
    private readonly Label title, status, percent;
    private readonly Label[] steps = new Label[3];
    private readonly Panel fill, track;
    private readonly Button retry, journal, exit;
    /// <summary>
    /// Non-null only while Begin is awaiting the bootstrap run; Begin and OnFormClosing both use it
    /// to tell whether work is in flight.
    /// </summary>
    private CancellationTokenSource operation;
    /// <summary>
    /// closePending records that a close was requested or the run was cancelled; started records a
    /// successful run. Either one makes Begin's finally close the window.
    /// </summary>
    private bool closePending, started;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int length);

    internal LoaderWindow(Bootstrap bootstrap, bool autoStart = true)
    {
        this.bootstrap = bootstrap;
        SuspendLayout();
        Text = "Raltador Loader";
        ClientSize = new Size(580, 345);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Background;
        ForeColor = TextColor;
        Font = new Font("Segoe UI", 10F);
        Icon = Icon.ExtractAssociatedIcon(typeof(LoaderWindow).Assembly.Location);

        var header = new Panel { Location = Point.Empty, Size = new Size(580, 63), BackColor = Header };
        var logo = new PictureBox { Location = new Point(24, 14), Size = new Size(148, 36), SizeMode = PictureBoxSizeMode.Zoom };
        // Image.FromStream needs its stream open for the image's lifetime, so the image is copied
        // into a new Bitmap and then both the stream and the original are disposed.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RaltadorBrand.png"))
            using (var image = Image.FromStream(stream))
                logo.Image = new Bitmap(image);
        header.Controls.Add(logo);
        header.Controls.Add(MakeLabel("Лоадер", 193, 20, 120, 22, 10F, Muted));
        Controls.Add(header);

        title = MakeLabel("Подготовка запуска", 24, 82, 520, 38, 21F, TextColor, true);
        status = MakeLabel("Проверяем компоненты Raltador", 25, 128, 450, 48, 11F, Muted);
        percent = MakeLabel("", 484, 135, 64, 24, 11F, Gold, true);
        percent.TextAlign = ContentAlignment.MiddleRight;
        Controls.AddRange(new Control[] { title, status, percent });

        track = new Panel { Location = new Point(27, 185), Size = new Size(526, 9), BackColor = Border };
        fill = new Panel { Location = Point.Empty, Size = new Size(0, 9), BackColor = Gold };
        track.Controls.Add(fill);
        Controls.Add(track);

        var labels = new[] { "Java", "Лаунчер", "Запуск" };
        for (var i = 0; i < steps.Length; i++)
        {
            // Left edges come out at 27, 205 and 383, so the 169-pixel labels leave 9-pixel gaps
            // and end at 552, matching the progress track.
            steps[i] = MakeLabel(labels[i], 27 + 178 * i, 214, 169, 39, 10F, Muted, true);
            steps[i].BackColor = Surface;
            steps[i].TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(steps[i]);
        }

        journal = MakeButton("Журнал", 27, 282, 145, false);
        journal.Click += (sender, e) => ShowLog();
        retry = MakeButton("Повторить", 293, 282, 122, true);
        retry.Visible = false;
        retry.Click += (sender, e) => Begin();
        exit = MakeButton("Отмена", 431, 282, 122, false);
        exit.Click += (sender, e) => Close();
        Controls.AddRange(new Control[] { journal, retry, exit });

        // Begin is attached to Shown so work starts only after the window is first visible.
        if (autoStart)
            Shown += (sender, e) => Begin();
        ResumeLayout(true);
    }

    /// <summary>
    /// Requests a dark title bar from DWM with attribute 20 and, if that call returns a nonzero
    /// HRESULT, retries with attribute 19.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        var darkMode = 1;
        if (DwmSetWindowAttribute(Handle, 20, ref darkMode, 4) != 0)
            DwmSetWindowAttribute(Handle, 19, ref darkMode, 4);
    }

    private static Label MakeLabel(string text, int left, int top, int width, int height,
        float size, Color color, bool bold = false)
    {
        return new Label
        {
            Text = text,
            Bounds = new Rectangle(left, top, width, height),
            ForeColor = color,
            Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = false
        };
    }

    private static Button MakeButton(string label, int left, int top, int width, bool primary)
    {
        var button = new Button
        {
            Text = label,
            Bounds = new Rectangle(left, top, width, 39),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Gold : Surface,
            ForeColor = primary ? Color.FromArgb(27, 22, 10) : TextColor,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderColor = primary ? Gold : Border;
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(241, 199, 79) : Border;
        return button;
    }

    /// <summary>
    /// While a run is in flight, this close is refused and cancellation is requested instead.
    /// Begin's finally calls Close again once the run unwinds, and this time operation is null.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (operation != null)
        {
            e.Cancel = true;
            closePending = true;
            operation.Cancel();
            status.Text = "Останавливаем загрузку…";
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// async void because it is an event handler. The Shown and Retry handlers can both reach it,
    /// and the null check on operation keeps only one run going.
    /// </summary>
    private async void Begin()
    {
        if (operation != null)
            return;
        retry.Visible = false;
        exit.Text = "Отмена";
        title.Text = "Подготовка запуска";
        title.ForeColor = TextColor;
        operation = new CancellationTokenSource();
        var progress = new Progress<LoaderUpdate>(ShowProgress);
        try
        {
            // The Progress instance was created on the UI thread, so ShowProgress callbacks are
            // posted back to it and can touch the controls directly.
            await bootstrap.Run(progress, operation.Token, true);
            started = true;
            // Keeps the finished 100% state visible briefly before the finally closes the window.
            await Task.Delay(450);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from OnFormClosing, so the window should close rather than offer
            // a retry.
            closePending = true;
        }
        catch (Exception exception)
        {
            bootstrap.Log(exception.ToString());
            title.Text = "Лаунчер не запустился";
            title.ForeColor = Red;
            // Network failures get a fixed hint about connectivity. Other exceptions show their
            // own message, with the full text already written to the log.
            status.Text = exception is HttpRequestException
                ? "Сервер загрузки недоступен. Проверь подключение и повтори попытку."
                : exception.Message;
            percent.Text = "";
            retry.Visible = true;
            retry.Focus();
            exit.Text = "Закрыть";
        }
        finally
        {
            // operation must be null before Close is called, otherwise OnFormClosing would cancel
            // that close again.
            operation.Dispose();
            operation = null;
            if (closePending || started)
                Close();
        }
    }

    internal void ShowProgress(LoaderUpdate update)
    {
        status.Text = update.Text;
        percent.Text = update.Percent.HasValue ? update.Percent + "%" : "";
        // Without a percentage the in-stage value is 14 + 38 × step, capped at 92. Example: step 0
        // gives 14, step 2 gives 90.
        var inside = update.Percent ?? Math.Min(92, 14 + 38 * update.Step);
        // Each stage gets a third of the bar. Example: step 1 at 50% gives (50 + 100) / 3 = 50;
        // step 2 without a percentage gives (90 + 200) / 3 = 96. Step 3 skips the formula and
        // fills the bar.
        var total = update.Step == 3 ? 100 : (inside + 100 * update.Step) / 3;
        // Integer math on the track's actual width. At 526 pixels, a total of 50 gives a 263-pixel
        // fill.
        fill.Width = track.Width * total / 100;
        // Earlier stages turn green, the current stage gets a gold tint on a darker background,
        // and later stages stay muted. At step 3 all three are green.
        for (var i = 0; i < steps.Length; i++)
        {
            steps[i].BackColor = i == update.Step ? Color.FromArgb(58, 49, 31) : Surface;
            steps[i].ForeColor = i < update.Step ? Color.FromArgb(154, 221, 171)
                : i == update.Step ? Color.FromArgb(245, 212, 130) : Muted;
        }
    }

    /// <summary>
    /// Reads the whole log file when opened. It shows a note instead when the file does not exist
    /// yet.
    /// </summary>
    private void ShowLog()
    {
        if (!File.Exists(bootstrap.LogFile))
        {
            MessageBox.Show(this, "Журнал пока пуст.", Text, MessageBoxButtons.OK);
            return;
        }
        using var viewer = new Form
        {
            Text = "Журнал Raltador Loader",
            ClientSize = new Size(560, 290),
            BackColor = Background,
            StartPosition = FormStartPosition.CenterParent
        };
        viewer.Controls.Add(new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Both,
            BackColor = Header,
            ForeColor = TextColor,
            Font = new Font("Consolas", 10F),
            Text = File.ReadAllText(bootstrap.LogFile),
            WordWrap = false
        });
        // Modal and owned by the loader window, so the dialog centres on it and blocks it until
        // closed.
        viewer.ShowDialog(this);
    }
}
