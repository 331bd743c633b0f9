/*
 * Opens a provider's web app in a browser app window that uses its own profile, asking for a
 * provider code the first time it runs. The code typed in the dialog is resolved to a URL by a
 * directory service in Lookup, and that URL is saved under the user's local application data
 * folder for later launches. Before the browser starts, AllowNotifications writes or edits the
 * profile's Preferences so the notifications content setting is 1, and MergeNotifications does the
 * JSON edit as plain text. FindBrowser tries Edge first, then Chrome, and with neither the URL
 * goes to the shell.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

static class Program {
    const string HOST = "isp-directory.example";
    const string NAME = "Mi IA";
    const string FOLDER = "MiIA";

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();

        // With exactly "--probar-permiso <folder>", only that folder's preferences are edited and
        // the program exits without opening anything.
        if (args.Length == 2 && args[0] == "--probar-permiso") {
            AllowNotifications(args[1]);
            return;
        }

        try {
            string userFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FOLDER);
            Directory.CreateDirectory(userFolder);

            string providerFile = Path.Combine(userFolder, "proveedor.txt");
            string url = File.Exists(providerFile) ? File.ReadAllText(providerFile).Trim() : "";

            // Holding Shift at launch or passing --cambiar reopens the provider prompt, left empty,
            // even when a URL is saved.
            bool change = (Control.ModifierKeys & Keys.Shift) == Keys.Shift
                       || Array.IndexOf(args, "--cambiar") >= 0;
            if (url == "" || change) {
                url = AskProvider(url);
                // Null means the dialog was cancelled, so nothing is saved or launched.
                if (url == null) return;
                File.WriteAllText(providerFile, url);
            }

            string appUrl = Regex.Replace(url, "[\\s\"]", m => Uri.EscapeDataString(m.Value));

            string browser = FindBrowser("msedge.exe", @"Microsoft\Edge\Application\msedge.exe");
            if (browser == null) browser = FindBrowser("chrome.exe", @"Google\Chrome\Application\chrome.exe");

            if (browser == null) {
                Process.Start(appUrl);
                return;
            }

            string profile = Path.Combine(userFolder, "perfil");
            // This runs before the browser starts, because a running instance holds the profile
            // and keeps Preferences open.
            AllowNotifications(profile);
            string browserArgs = "--app=" + appUrl
                               +  " --user-data-dir=\"" + profile + "\""
                               +  " --no-first-run --no-default-browser-check --start-maximized";
            ProcessStartInfo psi = new ProcessStartInfo(browser, browserArgs);
            // With shell execution off, the browser executable is started directly with this
            // argument string.
            psi.UseShellExecute = false;
            Process.Start(psi);
        } catch (Exception ex) {
            MessageBox.Show("No se pudo abrir Mi IA.\n\n" + ex.Message,
                NAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Every error is caught and ignored, so failing to set the permission never stops the launch.
    /// </summary>
    static void AllowNotifications(string profile) {
        try {
            string defaultFolder = Path.Combine(profile, "Default");
            string prefs = Path.Combine(defaultFolder, "Preferences");
            if (!File.Exists(prefs)) {
                Directory.CreateDirectory(defaultFolder);
                // A new profile gets a minimal Preferences that holds only the notification
                // setting.
                File.WriteAllText(prefs, "{\"profile\":{\"default_content_setting_values\":{\"notifications\":1}}}");
                return;
            }
            string lockFile = Path.Combine(profile, "lockfile");
            // If the lockfile exists and can't be opened exclusively, the profile is taken to be
            // in use and left alone.
            if (File.Exists(lockFile)) {
                try { using (File.Open(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
                catch { return; }
            }
            string current = File.ReadAllText(prefs);
            string merged = MergeNotifications(current);
            if (merged == null) return;
            // The previous Preferences is copied to "Preferences.antes", replacing any earlier
            // copy, before the edited text is written.
            File.Copy(prefs, prefs + ".antes", true);
            File.WriteAllText(prefs, merged);
        } catch { }
    }

    /// <summary>
    /// Returns the edited text, or null when the setting is already 1 or the text isn't in a shape
    /// handled here. It tries an existing settings block first, then a "profile" object in the
    /// root, and otherwise adds a new "profile" member.
    /// </summary>
    static string MergeNotifications(string s) {
        // Text whose first non-blank character isn't '{' is not treated as a JSON object.
        if (s == null || s.Length < 2 || s.TrimStart()[0] != '{') return null;

        Match m = Regex.Match(s, "\"default_content_setting_values\"\\s*:\\s*\\{");
        if (m.Success) {
            int start = m.Index + m.Length;
            // Only a flat block is handled: the first '}' after the opening brace is taken as its
            // end, which is why the check below gives up if a '{' appears before it.
            int end = s.IndexOf('}', start);
            if (end < 0) return null;
            string vals = s.Substring(start, end - start);
            if (vals.IndexOf('{') >= 0) return null;
            Match n = Regex.Match(vals, "\"notifications\"\\s*:\\s*(\\d+)");
            if (n.Success) {
                // The value is already 1, and null tells the caller to skip writing.
                if (n.Groups[1].Value == "1") return null;
                // Only the digits are replaced, so "notifications": 2 becomes "notifications": 1
                // with its spacing kept.
                vals = vals.Substring(0, n.Groups[1].Index) + "1"
                     + vals.Substring(n.Groups[1].Index + n.Groups[1].Length);
            } else {
                // The comma is added only when the block has other members, e.g. {"popups":2}
                // becomes {"notifications":1,"popups":2}.
                vals = "\"notifications\":1" + (vals.Trim().Length > 0 ? "," : "") + vals;
            }
            // s.Substring(end) starts at the block's closing brace, so that brace is kept.
            return s.Substring(0, start) + vals + s.Substring(end);
        }

        // The scan tracks nesting depth outside string literals, so that only a "profile" key
        // directly in the root object (depth 1) matches.
        int depth = 0; bool str = false;
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            // Inside a string a backslash skips the next character, so an escaped quote does not
            // end the string.
            if (str) { if (c == '\\') i++; else if (c == '"') str = false; continue; }
            if (c == '{' || c == '[') depth++;
            else if (c == '}' || c == ']') depth--;
            else if (c == '"') {
                // 9 is the length of "profile" with its two quotes.
                if (depth == 1 && string.CompareOrdinal(s, i, "\"profile\"", 0, 9) == 0) {
                    // Up to 20 characters after the key are checked for ": {", capped at the end
                    // of the text.
                    Match pm = Regex.Match(s.Substring(i + 9, Math.Min(20, s.Length - i - 9)),
                        "^\\s*:\\s*\\{");
                    if (pm.Success) {
                        int pos = i + 9 + pm.Length;
                        int p = pos; while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
                        bool empty = p < s.Length && s[p] == '}';
                        // The setting becomes the first member of the profile object, with a comma
                        // only if that object already had members.
                        return s.Substring(0, pos)
                            + "\"default_content_setting_values\":{\"notifications\":1}"
                            + (empty ? "" : ",") + s.Substring(pos);
                    }
                }
                // Any other quote, or a "profile" key not followed by an object, starts a string
                // that the loop then skips.
                str = true; continue;
            }
        }
        // With no root "profile" object found, one is added as the root's first member, e.g. {}
        // becomes {"profile":{"default_content_setting_values":{"notifications":1}}}.
        int brace = s.IndexOf('{') + 1;
        int q = brace; while (q < s.Length && char.IsWhiteSpace(s[q])) q++;
        bool none = q < s.Length && s[q] == '}';
        return s.Substring(0, brace)
            + "\"profile\":{\"default_content_setting_values\":{\"notifications\":1}}"
            + (none ? "" : ",") + s.Substring(brace);
    }

    /// <summary>
    /// Looks in the registry's App Paths default value, machine-wide then per-user, stripping
    /// quotes and requiring the file to exist. Registry errors fall through to the fixed install
    /// folders.
    /// </summary>
    static string FindBrowser(string exe, string relative) {
        try {
            Microsoft.Win32.RegistryKey[] roots = {
                Microsoft.Win32.Registry.LocalMachine,
                Microsoft.Win32.Registry.CurrentUser };
            foreach (Microsoft.Win32.RegistryKey root in roots) {
                using (Microsoft.Win32.RegistryKey k = root.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe)) {
                    string p = k == null ? null : k.GetValue("") as string;
                    if (!string.IsNullOrEmpty(p) && File.Exists(p.Trim('"'))) return p.Trim('"');
                }
            }
        } catch { }

        Environment.SpecialFolder[] bases = {
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.LocalApplicationData };
        foreach (Environment.SpecialFolder b in bases) {
            string p = Path.Combine(Environment.GetFolderPath(b), relative);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Returns the URL resolved from the typed code, or null if the dialog is cancelled or closed.
    /// </summary>
    static string AskProvider(string current) {
        Form f = new Form();
        f.Text = NAME;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.ClientSize = new Size(420, 230);
        f.BackColor = Color.White;
        f.Font = new Font("Segoe UI", 10F);
        try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Label lblTitle = new Label();
        lblTitle.Text = "¿Cuál es tu proveedor de internet?";
        lblTitle.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
        lblTitle.SetBounds(24, 22, 380, 30);

        Label lblHint = new Label();
        lblHint.Text = "Escribe el código que te dio tu proveedor.\nViene en tu tarjeta o en tu volante con código QR.";
        lblHint.ForeColor = Color.FromArgb(90, 90, 90);
        lblHint.SetBounds(24, 56, 380, 44);

        TextBox box = new TextBox();
        box.SetBounds(24, 108, 372, 30);
        box.Font = new Font("Segoe UI", 12F);

        Label lblMsg = new Label();
        lblMsg.ForeColor = Color.FromArgb(185, 28, 28);
        lblMsg.SetBounds(24, 142, 372, 22);

        Button go = new Button();
        go.Text = "Continuar";
        go.SetBounds(276, 176, 120, 36);
        go.BackColor = Color.FromArgb(15, 118, 110);
        go.ForeColor = Color.White;
        go.FlatStyle = FlatStyle.Flat;

        Button cancel = new Button();
        cancel.Text = "Cancelar";
        cancel.SetBounds(150, 176, 116, 36);
        cancel.DialogResult = DialogResult.Cancel;

        f.Controls.AddRange(new Control[] { lblTitle, lblHint, box, lblMsg, go, cancel });
        f.AcceptButton = go;
        f.CancelButton = cancel;

        // Only the Continuar handler sets this, after a successful lookup.
        string result = null;

        go.Click += delegate {
            // The code is reduced to lowercase letters, digits and hyphens, e.g. " Mi ISP_1 "
            // becomes "miisp1".
            string code = Regex.Replace(box.Text.Trim().ToLowerInvariant(), "[^a-z0-9-]", "");
            if (code.Length < 2) { lblMsg.Text = "Escribe el código de tu proveedor."; return; }
            lblMsg.ForeColor = Color.FromArgb(90, 90, 90);
            lblMsg.Text = "Buscando…";
            // Refresh paints "Buscando…" before the lookup blocks the UI thread.
            f.Refresh();

            string url = Lookup(code);
            lblMsg.ForeColor = Color.FromArgb(185, 28, 28);
            // Lookup uses "" for an unknown code and null for a failed request; either way the
            // dialog stays open for another try.
            if (url == "") { lblMsg.Text = "No encontré ese proveedor. Revisa el código."; return; }
            if (url == null) { lblMsg.Text = "No hay conexión. Revisa tu internet."; return; }

            result = url;
            // Setting DialogResult to OK makes ShowDialog return OK, so result is returned.
            f.DialogResult = DialogResult.OK;
            f.Close();
        };

        return f.ShowDialog() == DialogResult.OK ? result : null;
    }

    /// <summary>
    /// Returns the app URL, "" when the directory answers 404 or 400, or null for any other
    /// failure.
    /// </summary>
    static string Lookup(string code) {
        try {
            // This sets TLS 1.2 for the whole process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The directory's base address; MIIA_DIRECTORIO points the lookup at another one.
            string directory = Environment.GetEnvironmentVariable("MIIA_DIRECTORIO") ?? "https://" + HOST;
            using (WebClient web = new WebClient()) {
                web.Encoding = Encoding.UTF8;
                string json = web.DownloadString(directory + "/api/app/isp/" + code);
                Match m = Regex.Match(json, "\"appUrl\"\\s*:\\s*\"(https://[^\"]+)\"");
                return m.Success ? m.Groups[1].Value.Replace(@"\/", "/")
                                 : directory + "/a/" + code;
            }
        } catch (WebException ex) {
            HttpWebResponse r = ex.Response as HttpWebResponse;
            return (r != null && (r.StatusCode == HttpStatusCode.NotFound
                               || r.StatusCode == HttpStatusCode.BadRequest)) ? "" : null;
        } catch { return null; }
    }
}
