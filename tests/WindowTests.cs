/*
 * Builds LoaderWindow over a Sandbox's Bootstrap and checks its controls: the logo image size,
 * plus how ShowProgress sets the bar width, the step tile colours and the percent label. Private
 * fields are read through reflection.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Raltador.Loader;
using Xunit;

public class WindowTests
{
    [Fact]
    public void WindowIsBuiltWithItsBrandImage()
    {
        using var box = new Sandbox();
        using var window = new LoaderWindow(box.Bootstrap, false);
        var logo = window.Controls[0].Controls.OfType<PictureBox>().Single();
        Assert.Equal(new Size(148, 36), logo.Image.Size);
    }

    [Fact]
    public void ShowProgressFillsTheBarAndColoursTheTiles()
    {
        using var box = new Sandbox();
        using var window = new LoaderWindow(box.Bootstrap, false);
        window.ShowProgress(new LoaderUpdate(1, "Скачиваем лаунчер", 50));
        // Step 1 at 50% is half of the whole bar: the Java tile is done, the launcher tile current.
        Assert.Equal(Field<Panel>(window, "track").Width / 2, Field<Panel>(window, "fill").Width);
        var steps = Field<Label[]>(window, "steps");
        Assert.Equal(Color.FromArgb(154, 221, 171), steps[0].ForeColor);
        Assert.Equal(Color.FromArgb(58, 49, 31), steps[1].BackColor);
        Assert.Equal(Color.FromArgb(177, 184, 199), steps[2].ForeColor);
        Assert.Equal("50%", Field<Label>(window, "percent").Text);
    }

    /// <summary>
    /// Reads a private instance field by name. A wrong name makes GetField return null, so the call
    /// throws NullReferenceException.
    /// </summary>
    private static T Field<T>(LoaderWindow window, string name)
    {
        return (T)typeof(LoaderWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }
}
