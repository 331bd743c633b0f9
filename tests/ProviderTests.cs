/*
 * Runs the program's entry point through Harness.Run against a local Python directory server and a
 * registered browser script, then checks the saved provider URL and the arguments the browser
 * logged. DirectoryStub starts the server once and shares it with all of this class's tests. Each
 * ProviderTests instance points XDG_DATA_HOME, MIIA_DIRECTORIO and NAVEGADOR_LOG at a fresh
 * temporary folder, the server and a log file, and registers the browser under the current user's
 * App Paths. Tests fill the prompt's text box, press its accept or cancel button and read the
 * message from its last label, and Dispose removes both App Paths keys again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The provider directory stand-in, stubs/directorio.py with the sample list, on a free local port.
public class DirectoryStub : IDisposable {
    public readonly string Url;
    readonly Process server;

    public DirectoryStub() {
        int port = FreePort();
        Url = "http://127.0.0.1:" + port;
        server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\"",
            Path.Combine(Harness.Root, "stubs", "directorio.py"), port,
            Path.Combine(Harness.Root, "stubs", "proveedores.txt"))) { UseShellExecute = false });
        // Tries to connect up to 100 times, 100 ms apart (about ten seconds), because a successful
        // connect is the only sign that the server is listening; each connection is closed at
        // once.
        for (int i = 0; i < 100; i++) {
            try { using (new TcpClient("127.0.0.1", port)) return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception("The directory stand-in did not start.");
    }

    public static int FreePort() {
        // Binding to port 0 lets the OS choose an unused loopback port. The listener is stopped so
        // the number can be passed on, and a test also uses it to get a port where nothing
        // listens.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Ends the Python process when xUnit disposes the fixture after the class's last test.
    /// </summary>
    public void Dispose() { server.Kill(); }
}

// Jobs 1, 2, 3 and 5, from Program.Main as a user starts it, with stubs/navegador as the browser.
public class ProviderTests : IClassFixture<DirectoryStub>, IDisposable {
    const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";
    readonly string home = Harness.NewFolder();
    readonly string user, saved, log;
    readonly DirectoryStub directory;

    public ProviderTests(DirectoryStub directory) {
        this.directory = directory;
        user = Path.Combine(home, "MiIA");
        saved = Path.Combine(user, "proveedor.txt");
        log = Path.Combine(home, "navegador.log");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("MIIA_DIRECTORIO", directory.Url);
        Environment.SetEnvironmentVariable("NAVEGADOR_LOG", log);
        // chrome.exe is removed first, so only msedge.exe is found unless a test registers Chrome
        // itself.
        Register("chrome.exe", null);
        Register("msedge.exe", Path.Combine(Harness.Root, "stubs", "navegador"));
    }

    public void Dispose() {
        Register("msedge.exe", null);
        Register("chrome.exe", null);
    }

    static void Register(string exe, string path) {
        // With false, DeleteSubKeyTree does not throw on a missing key, so clearing a browser that
        // was never registered is harmless.
        if (path == null) { Registry.CurrentUser.DeleteSubKeyTree(AppPaths + exe, false); return; }
        // The browser's path goes in the key's default, empty-named value.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(AppPaths + exe)) k.SetValue("", path);
    }

    void Save(string url) {
        Directory.CreateDirectory(user);
        File.WriteAllText(saved, url);
    }

    // The arguments the browser stand-in got, once it has written them all.
    string[] Browser() {
        // Waits up to about ten seconds for --start-maximized, the last argument expected, so a
        // half-written log is not read. After that it reads whatever is there.
        for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("--start-maximized")); i++)
            Thread.Sleep(100);
        return File.ReadAllLines(log);
    }

    // Types a code in the prompt, presses Continuar and returns the message shown.
    static string Submit(Form prompt, string code) {
        // Single throws unless the prompt has exactly one TextBox, so a changed layout fails the
        // test.
        prompt.Controls.OfType<TextBox>().Single().Text = code;
        ((Button)prompt.AcceptButton).PerformClick();
        // The message is read from the last Label, because Controls[0] holds the question.
        return prompt.Controls.OfType<Label>().Last().Text;
    }

    static void Cancel(Form prompt) { ((Button)prompt.CancelButton).PerformClick(); }

    [Fact]
    public void FirstStartAsksForTheProviderAndOpensItsApp() {
        Assert.False(File.Exists(saved));
        Harness.Run(prompt => {
            Assert.Equal("¿Cuál es tu proveedor de internet?", prompt.Controls[0].Text);
            Assert.Equal("No encontré ese proveedor. Revisa el código.", Submit(prompt, "otro"));
            Assert.Equal("Escribe el código de tu proveedor.", Submit(prompt, "M!"));
            // This padded, mixed-case code must still lead to the mired app checked below.
            Submit(prompt, " Mi Red ");
        });
        Assert.Equal("https://app.mired.example/inicio", File.ReadAllText(saved));
        Assert.Equal(new[] { "--app=https://app.mired.example/inicio", "--user-data-dir=" + Path.Combine(user, "perfil"),
            "--no-first-run", "--no-default-browser-check", "--start-maximized" }, Browser());
        Assert.Contains("\"notifications\":1", File.ReadAllText(Path.Combine(user, "perfil", "Default", "Preferences")));
    }

    [Fact]
    public void LaterStartOpensTheSavedAppWithoutAsking() {
        // The trailing newline has to be dropped and the space escaped, so the browser gets
        // mi%20app.
        Save("https://app.example/mi app\n");
        Harness.Run(null);
        Assert.Equal("--app=https://app.example/mi%20app", Browser()[0]);
    }

    [Fact]
    public void CambiarAsksAgainAndCancelKeepsTheSavedApp() {
        Save("https://app.example/old");
        Harness.Run(Cancel, "--cambiar");
        Assert.Equal("https://app.example/old", File.ReadAllText(saved));
        // Cancelling starts no browser, so no log file exists.
        Assert.False(File.Exists(log));
        Harness.Run(prompt => Submit(prompt, "fibra-norte"), "--cambiar");
        Assert.Equal("https://fibranorte.example/app", File.ReadAllText(saved));
        Assert.Equal("--app=https://fibranorte.example/app", Browser()[0]);
    }

    [Fact]
    public void LookupWithoutAnswerOrWithoutUrl() {
        // A port just freed has nothing listening on it, so the lookup fails with the
        // no-connection message.
        Environment.SetEnvironmentVariable("MIIA_DIRECTORIO", "http://127.0.0.1:" + DirectoryStub.FreePort());
        Harness.Run(prompt => {
            Assert.Equal("No hay conexión. Revisa tu internet.", Submit(prompt, "mired"));
            Cancel(prompt);
        });
        Assert.False(File.Exists(saved));
        Environment.SetEnvironmentVariable("MIIA_DIRECTORIO", directory.Url);
        Harness.Run(prompt => Submit(prompt, "sinapp"));
        // For a code without an app URL, the saved address is the directory URL plus /a/ and the
        // code.
        Assert.Equal(directory.Url + "/a/sinapp", File.ReadAllText(saved));
    }

    [Fact]
    public void ChromeIsStartedWhenOnlyItIsRegistered() {
        Register("msedge.exe", null);
        // The path is registered in quotes, so the program has to accept a quoted App Paths value.
        Register("chrome.exe", "\"" + Path.Combine(Harness.Root, "stubs", "navegador") + "\"");
        Save("https://app.example/");
        Harness.Run(null);
        Assert.Equal("--app=https://app.example/", Browser()[0]);
    }

    [Fact]
    public void AFailureWhileStartingIsShown() {
        // XDG_DATA_HOME now names a regular file, created empty on the next line, so the program's
        // folder cannot be created under it and start-up shows an error.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", log);
        File.WriteAllText(log, "");
        string shown = null;
        Harness.Run(box => {
            // The text is read from the box's non-public msgbox_text field. If that field is
            // absent, GetField returns null and GetValue throws, which Harness turns into a failed
            // run.
            shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Close();
        });
        Assert.StartsWith("No se pudo abrir Mi IA.\n\n", shown);
    }
}
