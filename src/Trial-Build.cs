/*
 * Starts a desktop window that shows a web application packed inside the executable. Main copies
 * the WebView2 managed assemblies and native loader from embedded resources into a per-user
 * Runtime folder, then points assembly resolution and the native DLL search at that folder. It
 * reads an embedded package laid out as a 4-byte "SSE1" header, a 16-byte IV, a 32-byte
 * HMAC-SHA256 over IV plus ciphertext, and AES-256-CBC ciphertext of gzip data, and turns it into
 * HTML bytes. The form sizes itself to the screen's work area at the current DPI, creates a
 * WebView2 with its own user data folder, and answers document requests to a fixed local host with
 * that HTML.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Program
{
    /// <summary>
    /// Runtime holds the extracted DLLs and User Data is passed to WebView2 as its profile folder;
    /// both are created at startup.
    /// </summary>
    private static readonly string AppRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PIPOTALK_TRIAL"
    );
    private static readonly string RuntimeDir = Path.Combine(AppRoot, "Runtime");
    private static readonly string UserDataDir = Path.Combine(AppRoot, "User Data");

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDllDirectory(string lpPathName);
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

    [STAThread]
    private static int Main()
    {
        try
        {
            try
            {
                // Any exception from this call is swallowed, so a system without this entry point
                // still starts.
                SetProcessDpiAwarenessContext(new IntPtr(-4));
            }
            catch
            {
            }
            // ResolveAssembly is registered before the form, whose type uses WebView2, is loaded,
            // so the managed WebView2 assemblies can be found in RuntimeDir.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            Directory.CreateDirectory(RuntimeDir);
            Directory.CreateDirectory(UserDataDir);

            // Extraction has to finish before Application.Run, since both the resolver and the
            // native loader search RuntimeDir for these files.
            ExtractRuntime("Microsoft.Web.WebView2.Core.dll");
            ExtractRuntime("Microsoft.Web.WebView2.WinForms.dll");
            ExtractRuntime("WebView2Loader.dll");
            // Registering RuntimeDir with SetDllDirectory and putting it first on PATH lets
            // WebView2Loader.dll be found there.
            SetDllDirectory(RuntimeDir);
            Environment.SetEnvironmentVariable(
                "PATH",
                RuntimeDir + ";" + Environment.GetEnvironmentVariable("PATH")
            );

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // LoadHtml runs before any window appears, so a missing, corrupt or tampered package
            // reaches the catch below and the process exits with 1.
            Application.Run(new PipotalkForm(LoadHtml(), UserDataDir));
            return 0;
        }
        catch (Exception error)
        {
            MessageBox.Show(
                error.Message,
                "ピポトーク - 無料体験版",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            return 1;
        }
    }

    private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
    {
        // For example "Microsoft.Web.WebView2.Core, Version=…, Culture=neutral" becomes
        // "Microsoft.Web.WebView2.Core.dll"; returning null leaves the load to fail as usual.
        var name = new AssemblyName(args.Name).Name + ".dll";
        var path = Path.Combine(RuntimeDir, name);
        if (!File.Exists(path))
        {
            return null;
        }
        return Assembly.LoadFrom(path);
    }

    private static void ExtractRuntime(string name)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Matches a resource name with a namespace prefix ending in "." plus the file name, or
        // exactly the file name, ignoring case.
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(
            n => n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
        );
        if (resource == null)
        {
            throw new InvalidOperationException("Missing embedded runtime: " + name);
        }
        var target = Path.Combine(RuntimeDir, name);
        using (var stream = assembly.GetManifestResourceStream(resource))
        {
            // Only the length is compared: a file of the same size is kept, while a file of any
            // other size is overwritten.
            if (File.Exists(target) && new FileInfo(target).Length == stream.Length)
            {
                return;
            }
            using (var output = File.Create(target))
            {
                stream.CopyTo(output);
            }
        }
    }

    private static byte[] LoadHtml()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // First throws if no resource matches, and Main reports that as an error.
        var resource = assembly.GetManifestResourceNames().First(
            n => n.EndsWith(".payload.ssebin", StringComparison.OrdinalIgnoreCase)
                || n == "payload.ssebin"
        );
        byte[] package;
        using (var stream = assembly.GetManifestResourceStream(resource))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            package = memory.ToArray();
        }
        // 84 bytes is the 52-byte header, IV and MAC plus 32 bytes, two AES blocks, of ciphertext.
        if (package.Length < 84
            || package[0] != (byte)'S'
            || package[1] != (byte)'S'
            || package[2] != (byte)'E'
            || package[3] != (byte)'1')
        {
            throw new InvalidDataException("Invalid embedded application data.");
        }
        var iv = Slice(package, 4, 16);
        var mac = Slice(package, 20, 32);
        var cipher = Slice(package, 52, package.Length - 52);
        // The same 32-byte key serves both the HMAC check and AES decryption.
        var key = BuildKey();
        using (var hmac = new HMACSHA256(key))
        {
            // The MAC covers the IV followed by the ciphertext and is verified before anything is
            // decrypted.
            var expected = hmac.ComputeHash(Join(iv, cipher));
            if (!FixedEquals(mac, expected))
            {
                throw new CryptographicException("Embedded application integrity check failed.");
            }
        }
        byte[] gzip;
        using (var aes = new AesManaged())
        {
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;
            using (var decryptor = aes.CreateDecryptor())
            {
                // TransformFinalBlock removes PKCS7 padding and throws CryptographicException when
                // the padding is invalid.
                gzip = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
            }
        }
        // The decompressed bytes are returned without text decoding; the form serves them labeled
        // as UTF-8.
        using (var input = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            input.CopyTo(output);
            return output.ToArray();
        }
    }

    private static byte[] BuildKey()
    {
        // Returns 32 bytes, the AES-256 key length, each byte computed from its index i as i*53+29
        // XORed with the matching bytes of raw, mask and pad, and masked to 8 bits.
        var raw = new byte[32];
        var mask = new byte[32];
        var pad = new byte[32];
        for (var i = 0; i < raw.Length; i++)
        {
            raw[i] = (byte)((raw[i] ^ mask[i] ^ pad[i] ^ (i * 53 + 29)) & 255);
        }
        return raw;
    }

    /// <summary>
    /// BlockCopy throws if offset plus count runs past the source, which the length check in
    /// LoadHtml rules out for its calls.
    /// </summary>
    private static byte[] Slice(byte[] source, int offset, int count)
    {
        var result = new byte[count];
        Buffer.BlockCopy(source, offset, result, 0, count);
        return result;
    }

    private static byte[] Join(byte[] left, byte[] right)
    {
        var result = new byte[left.Length + right.Length];
        Buffer.BlockCopy(left, 0, result, 0, left.Length);
        Buffer.BlockCopy(right, 0, result, left.Length, right.Length);
        return result;
    }

    /// <summary>
    /// Different lengths return at once; otherwise every byte is XORed and ORed into result, so the
    /// loop never stops early at the first difference.
    /// </summary>
    private static bool FixedEquals(byte[] left, byte[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }
        var result = 0;
        for (var i = 0; i < left.Length; i++)
        {
            result |= left[i] ^ right[i];
        }
        return result == 0;
    }
}

internal sealed class PipotalkForm : Form
{
    /// <summary>
    /// Page layout size in device-independent pixels at 96 DPI, the base that FitWindowToDisplay
    /// scales from.
    /// </summary>
    private const int LayoutWidth = 1080;
    private const int LayoutHeight = 680;
    private const int WmDpiChanged = 0x02E0;

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    private readonly byte[] html;
    private readonly string userDataDir;
    private WebView2 view;
    /// <summary>
    /// Kept between 0.5 and 1.0 and applied as the WebView2 zoom factor.
    /// </summary>
    private double contentZoom = 1.0;

    public PipotalkForm(byte[] html, string userDataDir)
    {
        this.html = html;
        this.userDataDir = userDataDir;
        Text = "ピポトーク - 無料体験版";
        // Automatic scaling is off because FitWindowToDisplay sets the client size itself.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(LayoutWidth, LayoutHeight);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Normal;
    }

    private void FitWindowToDisplay(bool center)
    {
        // Falls back to 96 DPI, scale 1.0, when the call fails or returns 0.
        var dpi = 96U;
        try
        {
            var current = GetDpiForWindow(Handle);
            if (current > 0) dpi = current;
        }
        catch
        {
        }
        var scale = dpi / 96.0;
        var bounds = Screen.FromHandle(Handle).WorkingArea;
        // Chrome is the border and title bar, kept out of the space left for the client area.
        var chromeWidth = Math.Max(0, Width - ClientSize.Width);
        var chromeHeight = Math.Max(0, Height - ClientSize.Height);
        var maxClientWidth = Math.Max(1, bounds.Width - chromeWidth);
        var maxClientHeight = Math.Max(1, bounds.Height - chromeHeight);
        // At 150% DPI the layout needs 1620×1020 pixels; with a 1500×980 client limit the zooms
        // are 0.926 and 0.961, so contentZoom is 0.926 and the client becomes 1500×944.
        var displayZoom = maxClientWidth / (LayoutWidth * scale);
        var heightZoom = maxClientHeight / (LayoutHeight * scale);
        contentZoom = Math.Min(1.0, Math.Min(displayZoom, heightZoom));
        contentZoom = Math.Max(0.5, contentZoom);
        var physicalZoom = scale * contentZoom;
        ClientSize = new Size(
            Math.Max(1, (int)Math.Round(LayoutWidth * physicalZoom)),
            Math.Max(1, (int)Math.Round(LayoutHeight * physicalZoom))
        );
        // The first fit centers the window; after a DPI change the current position is kept but
        // clamped so the window stays inside the work area.
        if (center)
        {
            Location = new Point(
                bounds.Left + Math.Max(0, (bounds.Width - Width) / 2),
                bounds.Top + Math.Max(0, (bounds.Height - Height) / 2)
            );
        }
        else
        {
            var x = Math.Min(Math.Max(Left, bounds.Left), Math.Max(bounds.Left, bounds.Right - Width));
            var y = Math.Min(Math.Max(Top, bounds.Top), Math.Max(bounds.Top, bounds.Bottom - Height));
            Location = new Point(x, y);
        }
        // Zoom can be set only once CoreWebView2 is initialized, so the first call from OnLoad
        // only sizes the window.
        if (view != null && view.CoreWebView2 != null)
        {
            view.ZoomFactor = contentZoom;
        }
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg == WmDpiChanged && IsHandleCreated)
        {
            // The refit is posted with BeginInvoke so it runs after this DPI message has been
            // handled.
            BeginInvoke(new Action(delegate { FitWindowToDisplay(false); }));
        }
    }

    /// <summary>
    /// Being async void, errors are caught here, shown in a message box, and the form is closed.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            FitWindowToDisplay(true);
            view = new WebView2();
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataDir, null);
            await view.EnsureCoreWebView2Async(environment);
            // Refitting after initialization also applies contentZoom to the view, now that
            // CoreWebView2 exists.
            FitWindowToDisplay(true);
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            view.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // With zoom controls disabled, only the zoom set by FitWindowToDisplay takes effect.
            view.CoreWebView2.Settings.IsZoomControlEnabled = false;
            view.ZoomFactor = contentZoom;
            // Only document requests to this host are intercepted; other resource types go through
            // normal loading.
            view.CoreWebView2.AddWebResourceRequestedFilter(
                "https://pipotalk.local/*",
                CoreWebView2WebResourceContext.Document
            );
            view.CoreWebView2.WebResourceRequested += ServeApplication;
            view.CoreWebView2.Navigate("https://pipotalk.local/");
        }
        catch (Exception error)
        {
            MessageBox.Show(
                error.Message,
                "ピポトーク - 無料体験版",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            Close();
        }
    }

    private void ServeApplication(object sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        // Each request gets its own read-only stream over the shared array, and every intercepted
        // path gets the same page with status 200 and no caching.
        var stream = new MemoryStream(html, false);
        args.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(
            stream,
            200,
            "OK",
            "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store"
        );
    }
}
