/*
 * Tests reach Program's and PipotalkForm's private members through reflection and run against the
 * WebView2 stubs, where a page's text lands in a text box. The first test starts Main on its own
 * thread, waits for a form that shows a page, reads what it needs on the form's thread and closes
 * it so Main returns. It then checks the extracted runtime files and the user data folder. The
 * other tests build a form directly to check its layout, and call ExtractRuntime on its own. All
 * tests in a run share the temporary data folder chosen in the static constructor.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// Only non-public members match, static or instance; a public name gives null, and Call or
    /// Field then throws NullReferenceException.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private const string Address = "https://pipotalk.local/";

    static ProgramTests()
    {
        // Program reads LocalApplicationData once, when its type is first used; Mono takes it from
        // XDG_DATA_HOME.
        Environment.SetEnvironmentVariable(
            "XDG_DATA_HOME",
            Path.Combine(Path.GetTempPath(), "trial-build-tests-" + Guid.NewGuid().ToString("N"))
        );
    }

    /// <summary>
    /// GetMethod looks up by name alone, so an overloaded name throws AmbiguousMatchException.
    /// Rethrowing the inner exception lets Assert.Throws see the method's own exception type and
    /// message.
    /// </summary>
    private static object Call(Type type, string name, object target, params object[] args)
    {
        try
        {
            return type.GetMethod(name, Hidden).Invoke(target, args);
        }
        catch (TargetInvocationException error)
        {
            throw error.InnerException;
        }
    }

    private static object Field(Type type, string name, object target)
    {
        return type.GetField(name, Hidden).GetValue(target);
    }

    /// <summary>
    /// GetManifestResourceStream returns null for a name that is not embedded, so a wrong name
    /// fails here with NullReferenceException at CopyTo.
    /// </summary>
    private static byte[] Resource(string name)
    {
        using (var stream = typeof(Program).Assembly.GetManifestResourceStream(name))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }

    [Fact]
    public void MainExtractsTheRuntimeAndShowsThePage()
    {
        var result = -1;
        // Starts at -1 so that a Main which never returns cannot pass as the expected 0.
        var main = new Thread(() => result = (int)Call(typeof(Program), "Main", null));
        // As a background thread, a Main that hangs cannot keep the test process alive; WinForms
        // also needs the STA apartment set before Start.
        main.IsBackground = true;
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        PipotalkForm form = null;
        // 300 polls of 100 ms give the form about 30 seconds to show its page.
        for (var i = 0; i < 300 && form == null; i++)
        {
            Thread.Sleep(100);
            // Found once its browser control shows a page, the last step of OnLoad.
            form = Application.OpenForms.OfType<PipotalkForm>().FirstOrDefault(
                f => f.Controls.OfType<WebView2>().Any(v => v.Controls[0].Text.Length > 0)
            );
        }
        Assert.NotNull(form);
        string shown = null, shownAgain = null;
        bool[] settings = null;
        double zoomFactor = 0, contentZoom = -1;
        // Read on the form's own thread, then closed so that Main returns.
        form.Invoke(new Action(delegate
        {
            try
            {
                var view = form.Controls.OfType<WebView2>().Single();
                var core = view.CoreWebView2;
                shown = view.Controls[0].Text;
                // The stub runs the request handler before Navigate returns, so the text read on
                // the next line already reflects this navigation.
                core.Navigate(Address);
                shownAgain = view.Controls[0].Text;
                settings = new[]
                {
                    core.Settings.AreDevToolsEnabled,
                    core.Settings.AreDefaultContextMenusEnabled,
                    core.Settings.AreBrowserAcceleratorKeysEnabled,
                    core.Settings.IsZoomControlEnabled
                };
                zoomFactor = view.ZoomFactor;
                contentZoom = (double)Field(typeof(PipotalkForm), "contentZoom", form);
            }
            finally
            {
                form.Close();
            }
        }));
        Assert.True(main.Join(30000));
        Assert.Equal(0, result);

        var runtimeDir = (string)Field(typeof(Program), "RuntimeDir", null);
        foreach (var name in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
        {
            // Each extracted file must match the embedded resource of the same name byte for byte.
            Assert.Equal(Resource(name), File.ReadAllBytes(Path.Combine(runtimeDir, name)));
        }
        Assert.True(Directory.Exists((string)Field(typeof(Program), "UserDataDir", null)));
        var page = Encoding.UTF8.GetString((byte[])Call(typeof(Program), "LoadHtml", null));
        Assert.Contains("<html>", page);
        Assert.Equal(page, shown);
        Assert.Equal(page, shownAgain);
        // The stub's settings all default to true, so four falses show that the form turned each
        // one off.
        Assert.Equal(new[] { false, false, false, false }, settings);
        Assert.Equal(contentZoom, zoomFactor);
    }

    [Fact]
    public void FormFitsTheLayoutToTheWorkingAreaAndBackAfterADpiChange()
    {
        var userData = Path.Combine(Path.GetTempPath(), "trial-build-form-" + Guid.NewGuid().ToString("N"));
        // The form is built without Main, using a minimal page and its own user data folder.
        using (var form = new PipotalkForm(Encoding.UTF8.GetBytes("<html></html>"), userData))
        {
            form.Show();
            // Pumping messages lets the form's load handling run before its size and position are
            // read.
            Application.DoEvents();
            var zoom = (double)Field(typeof(PipotalkForm), "contentZoom", form);
            var area = Screen.FromControl(form).WorkingArea;
            Assert.InRange(zoom, 0.5, 1.0);
            // The client size is the 1080 by 680 base scaled by the zoom; for example, a zoom of
            // 0.75 gives 810 by 510.
            Assert.Equal(new Size((int)Math.Round(1080 * zoom), (int)Math.Round(680 * zoom)), form.ClientSize);
            // The left and right gaps may differ by at most one pixel, so the form is centred
            // horizontally; the next line checks the vertical centring the same way.
            Assert.InRange(form.Left - area.Left - (area.Right - form.Right), -1, 1);
            Assert.InRange(form.Top - area.Top - (area.Bottom - form.Bottom), -1, 1);

            // This puts the top-left corner half a window before the working area's bottom-right
            // corner, so half of the form sticks out.
            form.Location = new Point(area.Right - form.Width / 2, area.Bottom - form.Height / 2);
            Assert.False(area.Contains(form.Bounds));
            // WndProc is called directly with message 0x02E0 and zero parameters. Once pending
            // events run, the form must lie wholly inside the working area again.
            Call(typeof(PipotalkForm), "WndProc", form, Message.Create(form.Handle, 0x02E0, IntPtr.Zero, IntPtr.Zero));
            Application.DoEvents();
            Assert.True(area.Contains(form.Bounds));
        }
    }

    [Fact]
    public void ExtractRuntimeRejectsAMissingNameAndRewritesOnlyAnotherLength()
    {
        // A name with no embedded resource throws InvalidOperationException, and its message names
        // the file.
        var error = Assert.Throws<InvalidOperationException>(
            () => Call(typeof(Program), "ExtractRuntime", null, "Absent.dll")
        );
        Assert.Equal("Missing embedded runtime: Absent.dll", error.Message);

        const string name = "Microsoft.Web.WebView2.Core.dll";
        var runtimeDir = (string)Field(typeof(Program), "RuntimeDir", null);
        var target = Path.Combine(runtimeDir, name);
        var embedded = Resource(name);
        var sameLength = new byte[embedded.Length];
        // The test creates the folder itself, so it works whether or not Main has already
        // extracted the runtime.
        Directory.CreateDirectory(runtimeDir);
        File.WriteAllBytes(target, sameLength);
        // A zero-filled file of the embedded length is left as it is, so only the length is
        // compared. A one-byte file, by contrast, is replaced with the embedded bytes.
        Call(typeof(Program), "ExtractRuntime", null, name);
        Assert.Equal(sameLength, File.ReadAllBytes(target));
        File.WriteAllBytes(target, new byte[1]);
        Call(typeof(Program), "ExtractRuntime", null, name);
        Assert.Equal(embedded, File.ReadAllBytes(target));
    }
}
