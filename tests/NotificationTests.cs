using System.IO;
using Xunit;

// Job 4: MiIA.exe --probar-permiso <profile folder>.
public class NotificationTests {
    /// <summary>
    /// The whole file written for a fresh folder and for an empty block. The tests compare it byte
    /// for byte, so key order and the lack of spaces matter.
    /// </summary>
    const string Allowed = "{\"profile\":{\"default_content_setting_values\":{\"notifications\":1}}}";

    static string Prefs(string profile) { return Path.Combine(profile, "Default", "Preferences"); }

    static string Profile(string content) {
        string profile = Harness.NewFolder();
        Directory.CreateDirectory(Path.Combine(profile, "Default"));
        File.WriteAllText(Prefs(profile), content);
        return profile;
    }

    [Fact]
    public void FreshFolderGetsOnlyTheNotificationSetting() {
        // The profile folder does not exist yet, so the run must create it and its Default folder.
        string profile = Path.Combine(Harness.NewFolder(), "perfil");
        Harness.Run(null, "--probar-permiso", profile);
        Assert.Equal(Allowed, File.ReadAllText(Prefs(profile)));
    }

    [Theory]
    // A flat block: notifications 0 becomes 1; a block without it gets it first, "{}" with no comma.
    [InlineData("{\"profile\":{\"default_content_setting_values\":{\"notifications\":0,\"popups\":2}}}",
                "{\"profile\":{\"default_content_setting_values\":{\"notifications\":1,\"popups\":2}}}")]
    [InlineData("{\"profile\":{\"default_content_setting_values\":{\"popups\":2}},\"x\":1}",
                "{\"profile\":{\"default_content_setting_values\":{\"notifications\":1,\"popups\":2}},\"x\":1}")]
    [InlineData("{\"profile\":{\"default_content_setting_values\":{}}}", Allowed)]
    // A profile object without the block gets it.
    [InlineData("{\"a\":[1,{\"b\":\"}\"}],\"profile\" : {\"name\":\"Ana\"}}",
                "{\"a\":[1,{\"b\":\"}\"}],\"profile\" : {\"default_content_setting_values\":{\"notifications\":1},\"name\":\"Ana\"}}")]
    // No usable profile: a root-level one is inserted.
    [InlineData("{\"name\":\"my \\\"profile\\\"\",\"x\":{\"profile\":{}}}",
                "{\"profile\":{\"default_content_setting_values\":{\"notifications\":1}},\"name\":\"my \\\"profile\\\"\",\"x\":{\"profile\":{}}}")]
    [InlineData(" { } ", " {\"profile\":{\"default_content_setting_values\":{\"notifications\":1}} } ")]
    public void ExistingPreferencesAreMergedAndTheOldOneKept(string before, string after) {
        string profile = Profile(before);
        Harness.Run(null, "--probar-permiso", profile);
        Assert.Equal(after, File.ReadAllText(Prefs(profile)));
        // The old file is kept beside it, unchanged, as Preferences.antes.
        Assert.Equal(before, File.ReadAllText(Prefs(profile) + ".antes"));
    }

    /// <summary>
    /// These stay as they are: notifications already 1 (spaces allowed), a block holding a nested
    /// object, and a root that is not an object. The last case would be merged but for the held
    /// lockfile.
    /// </summary>
    [Theory]
    [InlineData("{\"profile\":{\"default_content_setting_values\":{\"popups\":2,\"notifications\" : 1}}}", false)]
    [InlineData("{\"profile\":{\"default_content_setting_values\":{\"sites\":{\"a\":1},\"notifications\":0}}}", false)]
    [InlineData("[{\"profile\":{}}]", false)]
    [InlineData("{\"profile\":{}}", true)]
    public void NothingIsWritten(string content, bool lockHeld) {
        string profile = Profile(content);
        // An open lockfile with no sharing stands for a profile in use. When lockHeld is false the
        // using gets null, which C# simply skips.
        using (lockHeld ? File.Open(Path.Combine(profile, "lockfile"), FileMode.Create, FileAccess.ReadWrite, FileShare.None) : null)
            Harness.Run(null, "--probar-permiso", profile);
        Assert.Equal(content, File.ReadAllText(Prefs(profile)));
        Assert.False(File.Exists(Prefs(profile) + ".antes"));
    }
}
