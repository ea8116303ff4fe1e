/*
 * Drives the Wizard through its own controls against the shared server fixture, covering a fresh
 * install, an update, opening the game, cancelling, a mismatched launcher and the desktop
 * shortcut. Client builds an existing client folder, and Install presses install and waits for the
 * run to end. Each test then checks the status line, the message boxes shown and which files
 * remain in its temporary folder. Some tests set process-wide environment variables that the
 * Wizard reads.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace CalvoTix.Tests {
[Collection("server")]
public class WizardTests : InTemp {
    readonly StandIn server;
    public WizardTests(StandIn server) { this.server=server; }

    // A client folder as the update path finds it: a placeholder Main.exe and an old Launcher.exe.
    string Client() {
        string dest=Directory.CreateDirectory(Path.Combine(Temp,"Cliente")).FullName;
        File.WriteAllText(Path.Combine(dest,"Main.exe"),"main"); File.WriteAllText(Path.Combine(dest,"Launcher.exe"),"old");
        return dest;
    }
    static Ui Install(string dest, bool desktop) { Ui ui=new Ui(dest,desktop); ui.Press("install"); ui.WaitRun(); return ui; }
    /// <summary>
    /// Maps each byte to one character, so byte sequences can be compared with the string
    /// assertions StartsWith and Contains.
    /// </summary>
    static string Raw(byte[] bytes) { return Encoding.GetEncoding(28591).GetString(bytes); }

    [Fact] public void ShowsTheSkinnedWindowAndClosesIt() {
        Ui ui=new Ui(Temp,false);
        // Refresh paints the window at once, and the artwork is expected to measure 530 by 348
        // pixels.
        Assert.Equal(new Size(530,348),Ui.On(delegate { ui.Wizard.Refresh(); return InstallerSkin.Artwork.Size; }));
        ui.Dispose();
        Assert.True(Ui.On(() => ui.Wizard.IsDisposed));
    }

    [Fact] public void FreshInstallDownloadsTheArchiveAndRefusesOneThatIsNotPinned() {
        string dest=Path.Combine(Temp,"Cliente");
        // Taken before the run, so the later check proves the refused archive left no extra
        // matching file in the system temp folder.
        string[] cached=Directory.GetFiles(Path.GetTempPath(),"bellaren-*.zip");
        using (Ui ui=Install(dest,false)) {
            // The run must show exactly this one message and end with the failure status.
            Assert.Equal(new[]{"El ZIP está incompleto o no corresponde a esta versión. Vuelve a descargarlo."},ui.Messages);
            Assert.Equal("No se pudo completar la instalación.",ui.Status);
        }
        // Nothing is left in Temp, not even the Cliente folder the run was given.
        Assert.Empty(Directory.GetFileSystemEntries(Temp));
        Assert.Equal(cached,Directory.GetFiles(Path.GetTempPath(),"bellaren-*.zip"));
    }

    [Fact] public void UpdateReplacesOnlyTheLauncher() {
        string dest=Client();
        using (Ui ui=Install(dest,false)) {
            Assert.StartsWith("Instalación completada. Ya puedes abrir ",ui.Status);
            // After a successful run the install button becomes the button that opens the game.
            Assert.Equal("Abrir juego",Ui.On(() => ui.Field<SkinButton>("install").Text));
        }
        // The new launcher must be byte-equal to the served one, and the old one is kept as
        // launcher.previous.exe.
        Assert.Equal(StandIn.Get(server.Url+"Launcher.exe"),File.ReadAllBytes(Path.Combine(dest,"Launcher.exe")));
        Assert.Equal("old",File.ReadAllText(Path.Combine(dest,"launcher.previous.exe")));
        Assert.Equal("main",File.ReadAllText(Path.Combine(dest,"Main.exe")));
        Assert.Equal(new[]{dest},Directory.GetFileSystemEntries(Temp));
    }

    [Fact] public void OpenGameStartsTheLauncherInTheClientFolderAndCloses() {
        string dest=Client(), started=Path.Combine(dest,"started.txt");
        using (Ui ui=Install(dest,false)) {
            // A second press opens the game, and the loop polls for up to 30 seconds until the
            // launcher has written its folder.
            ui.Press("install");
            for (int i=0;i<300 && !(File.Exists(started) && new FileInfo(started).Length>0);i++) Thread.Sleep(100);
            // The launcher writes its working directory, so this proves it was started in the
            // client folder.
            Assert.Equal(dest,File.ReadAllText(started));
            Assert.True(Ui.On(() => ui.Wizard.IsDisposed));
        }
    }

    [Fact] public void CancelRightAfterInstallLeavesTheClientAsItWas() {
        string dest=Client();
        using (Ui ui=new Ui(dest,false)) {
            // Both clicks are queued in order on the UI thread, so cancel arrives right after the
            // run starts.
            ui.Press("install"); ui.Press("cancel"); ui.WaitRun();
            Assert.Equal("Instalación cancelada.",ui.Status);
        }
        Assert.Equal("old",File.ReadAllText(Path.Combine(dest,"Launcher.exe")));
        // Only the two original files remain, with no launcher.previous.exe and no temporary
        // download.
        Assert.Equal(new[]{"Launcher.exe","Main.exe"},Directory.GetFiles(dest).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal(new[]{dest},Directory.GetFileSystemEntries(Temp));
    }

    [Fact] public void LauncherThatDoesNotMatchItsDescriptorIsRefused() {
        string dest=Client(), served=Directory.CreateDirectory(Path.Combine(Temp,"servidor")).FullName, url;
        byte[] launcher=StandIn.Get(server.Url+"Launcher.exe");
        // The descriptor gives the served launcher's true size and URL but a checksum it does not
        // have, so the size check passes and the digest check refuses the file.
        File.WriteAllText(Path.Combine(served,"launcher.json"),"{\"revision\":4,\"size\":"+launcher.Length+",\"sha256\":\""+new string('0',64)+"\",\"url\":\""+server.Url+"Launcher.exe\"}");
        Process other=StandIn.Serve("python3","-m http.server {0} --bind 127.0.0.1 --directory "+served,out url);
        // The finally restores the shared server for later tests and stops the second server even
        // if the assertion fails.
        try {
            Environment.SetEnvironmentVariable("DOWNLOAD_SERVER",url);
            using (Ui ui=Install(dest,false)) Assert.Equal(new[]{"El launcher descargado no corresponde a la versión publicada."},ui.Messages);
        } finally { Environment.SetEnvironmentVariable("DOWNLOAD_SERVER",server.Url); other.Kill(); }
        Assert.Equal("old",File.ReadAllText(Path.Combine(dest,"Launcher.exe")));
        // Only the client and the served folder remain, so the refused temporary download was
        // deleted.
        Assert.Equal(new[]{dest,served},Directory.GetFileSystemEntries(Temp).OrderBy(n => n));
    }

    [Fact] public void ShortcutPointsAtTheLauncherAndIsNeverOverwritten() {
        string dest=Client(), desktop=Directory.CreateDirectory(Path.Combine(Temp,"Escritorio")).FullName;
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR",desktop);
        Install(dest,true).Dispose();
        string first=Directory.GetFiles(desktop,"*.lnk").Single(); byte[] bytes=File.ReadAllBytes(first);
        // The file must begin with the header size 0x4C as a 4-byte integer, then the shell link
        // CLSID.
        Assert.StartsWith(Raw(new byte[]{0x4C,0,0,0}.Concat(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()).ToArray()),Raw(bytes));
        // The launcher path appears NUL-terminated in the default encoding, as the LinkInfo local
        // base path.
        Assert.Contains(Raw(Encoding.Default.GetBytes(Path.Combine(dest,"Launcher.exe")+"\0")),Raw(bytes));
        // The working directory appears as a 16-bit character count followed by its UTF-16 text.
        Assert.Contains(Raw(BitConverter.GetBytes((ushort)dest.Length).Concat(Encoding.Unicode.GetBytes(dest)).ToArray()),Raw(bytes));
        // A second install must add a new shortcut and leave the first byte-for-byte unchanged.
        Install(dest,true).Dispose();
        Assert.Equal(2,Directory.GetFiles(desktop,"*.lnk").Length);
        Assert.Equal(bytes,File.ReadAllBytes(first));
    }
}
}
