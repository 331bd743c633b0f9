using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tests share the process environment (XDG_DATA_HOME, MIIA_DIRECTORIO, the registry), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness {
    public static readonly string Root = FindRoot();

    static string FindRoot() {
        string d = Path.GetDirectoryName(typeof(Harness).Assembly.Location);
        while (!File.Exists(Path.Combine(d, "src", "Program.cs")))
            d = Path.GetDirectoryName(d);
        return d;
    }

    public static string NewFolder() {
        string d = Path.Combine(Path.GetTempPath(), "miia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // Calls the program's entry point with a user's arguments. The first window it opens is handed to
    // `window`; with no `window`, or a window left open or another one after it, every open form is
    // closed and the run fails, so a test never hangs on a dialog.
    public static void Run(Action<Form> window, params string[] args) {
        Exception fault = null;
        Form seen = null;
        EventHandler idle = (s, e) => {
            Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.Visible);
            if (f == null || (f == seen && f.DialogResult != DialogResult.None)) return;
            try {
                if (window == null || seen != null) throw new Exception("Unexpected window: " + f.Text);
                seen = f;
                window(f);
            } catch (Exception ex) {
                if (fault == null) fault = ex;
                foreach (Form o in Application.OpenForms.Cast<Form>().ToList()) o.Close();
            }
        };
        Application.Idle += idle;
        try {
            Assembly.Load("MiIA").EntryPoint.Invoke(null, new object[] { args });
        } finally {
            Application.Idle -= idle;
        }
        if (fault != null) throw new Exception(fault.Message, fault);
        if (window != null && seen == null) throw new Exception("No window was shown.");
    }
}
