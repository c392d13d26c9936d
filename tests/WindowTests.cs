using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Raltador.Loader;
using Xunit;

public class WindowTests
{
    [Fact]
    public void WindowIsBuiltWithItsBrandImage()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        using var bootstrap = new Bootstrap(root, Path.Combine(root, "launcher"), false);
        using var window = new LoaderWindow(bootstrap, false);
        var logo = window.Controls[0].Controls.OfType<PictureBox>().Single();
        Assert.Equal(148, logo.Image.Width);
        Assert.Equal(36, logo.Image.Height);
    }
}
