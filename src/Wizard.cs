/*
 * Runs a borderless, scaled installer window that either installs a fresh game client into a new
 * folder or refreshes the launcher inside an existing client folder. The constructor builds the
 * controls, wires their handlers and starts a timer that animates the window's glow, while the
 * paint overrides draw the skin and static captions. Run does the work on a background task and
 * reports progress back to the bar and status line. The busy flag and the token tie Run to the
 * cancel button and window closing. The completed field turns the install button into a launch
 * button.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace CalvoTix {
public class Wizard : Form {
    /// <summary>
    /// These two imports are used only by the MouseDown handler, which moves the borderless window.
    /// </summary>
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

    TextBox folder = new TextBox();
    SkinStatus status = new SkinStatus();
    SkinProgress bar = new SkinProgress();
    SkinButton install = new SkinButton(), browse = new SkinButton(), cancel = new SkinButton();
    SkinCheck desktop = new SkinCheck();
    /// <summary>
    /// A new source is created at the start of each Run and disposed in its finally, so the cancel
    /// and close handlers touch it only while busy is true.
    /// </summary>
    CancellationTokenSource token;
    bool busy;
    /// <summary>
    /// Stays null until an install succeeds, then holds the destination folder. The install button
    /// and the error message both branch on it.
    /// </summary>
    string completed;
    /// <summary>
    /// Set once in the constructor. Every position, size and font below is given in unscaled skin
    /// units and multiplied by this value.
    /// </summary>
    float SkinScale;
    System.Windows.Forms.Timer glowTimer = new System.Windows.Forms.Timer();

    /// <summary>
    /// Scales every coordinate and truncates it. With SkinScale 1.5, Box(10,20,100,40) gives
    /// (15,30,150,60).
    /// </summary>
    Rectangle Box(int x, int y, int w, int h) { return new Rectangle((int)(x*SkinScale), (int)(y*SkinScale), (int)(w*SkinScale), (int)(h*SkinScale)); }
    /// <summary>
    /// Keeps the unscaled rectangle in Art and the scaled one in Bounds. Only the "Instalar" button
    /// gets the larger 14-pixel base font.
    /// </summary>
    void ButtonArt(SkinButton b, string text, int x, int y, int w, int h) {
        b.Text=b.OriginalText=text; b.AccessibleName=text; b.Art=new Rectangle(x,y,w,h); b.Bounds=Box(x,y,w,h);
        b.Font=new Font("Segoe UI",(text=="Instalar"?14:9)*SkinScale,FontStyle.Regular,GraphicsUnit.Pixel);
    }
    protected override void OnPaintBackground(PaintEventArgs e) {
        // Stretches the whole skin, taken from its full unscaled rectangle, over the client area,
        // so the art scales along with the window.
        InstallerSkin.Paint(e.Graphics, ClientRectangle, new Rectangle(0,0,InstallerSkin.Width,InstallerSkin.Height));
    }
    void Caption(Graphics g, string t, float size, Color color, int x, int y, int w, int h, FontStyle style=FontStyle.Regular) {
        using (Font f=new Font("Segoe UI",size*SkinScale,style,GraphicsUnit.Pixel))
            TextRenderer.DrawText(g,t,f,Box(x,y,w,h),color,TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        // The outer frame is inset 4 units horizontally and 3 vertically, so the glow stays inside
        // the client edges that the timer invalidates.
        using (System.Drawing.Drawing2D.GraphicsPath frame=InstallerSkin.Frame(4*SkinScale,3*SkinScale,ClientSize.Width-8*SkinScale,ClientSize.Height-6*SkinScale,6*SkinScale)) InstallerSkin.Glow(g,frame,SkinScale*.7f);
        if (Icon!=null) g.DrawIcon(Icon,Box(12,5,14,14));
        Caption(g,"Instalar MU BELLAREN",10,Color.White,35,4,350,17);
        Caption(g,"INSTALADOR OFICIAL",11,Color.White,169,80,160,17);
        Caption(g,"S6 UP19.1",13,Color.FromArgb(80,227,255),169,98,130,18,FontStyle.Bold);
        string[] labels={"Descarga segura","Instalación automática","Acceso directo al juego"};
        string[] kinds={"download","gear","screen"};
        int[] xs={22,148,300};
        // The three arrays are index-aligned: each feature row takes its label, icon kind and x
        // position from the same index.
        for (int i=0;i<3;i++) {
            using (System.Drawing.Drawing2D.GraphicsPath frame=InstallerSkin.Frame(xs[i]*SkinScale,153*SkinScale,23*SkinScale,25*SkinScale,4*SkinScale)) InstallerSkin.Glow(g,frame,SkinScale*.7f);
            InstallerSkin.Icon(g,kinds[i],(xs[i]+3)*SkinScale,156*SkinScale,17*SkinScale,Color.White);
            Caption(g,labels[i],8.5f,Color.White,xs[i]+33,154,150,22);
        }
        Caption(g,"Carpeta de instalación:",9,Color.White,23,192,360,15);
        using (Pen p=new Pen(Color.FromArgb(160,219,255),SkinScale*.7f)) g.DrawRectangle(p,23*SkinScale,209*SkinScale,368*SkinScale,21*SkinScale);
    }

    public Wizard() {
        Rectangle area=Screen.PrimaryScreen.WorkingArea;
        // Fits the skin into 92% of the working area and never enlarges past 2x. For example, a
        // 500x300 skin on a 1280x720 area gives min(2.355, 2.208) = 2.208, which is then capped at
        // 2.
        SkinScale=Math.Min(2f,Math.Min(area.Width/(float)InstallerSkin.Width*.92f,area.Height/(float)InstallerSkin.Height*.92f));
        Text="Instalar MU BELLAREN"; ClientSize=new Size((int)(InstallerSkin.Width*SkinScale),(int)(InstallerSkin.Height*SkinScale)); FormBorderStyle=FormBorderStyle.None; MaximizeBox=false;
        StartPosition=FormStartPosition.CenterScreen; BackColor=Color.FromArgb(3,12,28); ForeColor=Color.White;
        Font=new Font("Segoe UI",9*SkinScale,FontStyle.Regular,GraphicsUnit.Pixel); AutoScaleMode=AutoScaleMode.None; DoubleBuffered=true;
        Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        folder.AutoSize=false; folder.Bounds=Box(25,211,365,18); folder.BorderStyle=BorderStyle.None;
        folder.BackColor=Color.FromArgb(4,20,42); folder.ForeColor=Color.White;
        folder.Font=new Font("Segoe UI",9*SkinScale,FontStyle.Regular,GraphicsUnit.Pixel); folder.AccessibleName="Carpeta de instalación"; folder.TabIndex=0;
        // The default target is a new folder under the per-user local application data directory.
        folder.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MU BELLAREN");
        ButtonArt(browse,"Cambiar...",398,209,107,22); browse.TabIndex=1;
        browse.Click += delegate {
            using (FolderBrowserDialog d=new FolderBrowserDialog()) {
                d.Description="Selecciona tu cliente existente o la carpeta donde instalar MU BELLAREN";
                // Choosing a folder that already holds Main.exe targets it as an existing client.
                // Any other choice gets a new "MU BELLAREN" subfolder inside it.
                if (d.ShowDialog()==DialogResult.OK) folder.Text=File.Exists(Path.Combine(d.SelectedPath,"Main.exe")) ? d.SelectedPath : Path.Combine(d.SelectedPath,"MU BELLAREN");
            }
        };
        desktop.Text="Crear acceso directo en el escritorio";
        desktop.Checked=true; desktop.Art=new Rectangle(23,239,300,16); desktop.Bounds=Box(23,239,300,16); desktop.TabIndex=2;
        status.OriginalText="Instala el cliente o actualiza el launcher de tu instalación actual.";
        status.Text=status.OriginalText; status.Art=new Rectangle(23,260,481,15); status.Bounds=Box(23,260,481,15);
        status.Font=new Font("Segoe UI",9*SkinScale,FontStyle.Regular,GraphicsUnit.Pixel);
        bar.Bounds = Box(23,277,481,13);
        ButtonArt(install,"Instalar",270,297,150,36); install.TabIndex=3;
        install.Click += async delegate {
            // After a successful install, a second click starts Launcher.exe with the installed
            // folder as its working directory and then closes the wizard.
            if (completed!=null) { Process.Start(new ProcessStartInfo(Path.Combine(completed,"Launcher.exe")){WorkingDirectory=completed}); Close(); return; }
            await Run();
        };
        ButtonArt(cancel,"Cerrar",424,299,85,31); cancel.TabIndex=4;
        // While busy, this click only signals cancellation. Run's finally block restores the
        // button text and the enabled states.
        cancel.Click += delegate { if (busy) { token.Cancel(); status.Text="Cancelando..."; } else Close(); };
        SkinButton min=new SkinButton();
        ButtonArt(min,"Minimizar",462,3,29,20); min.TabStop=false;
        min.Click += delegate { WindowState=FormWindowState.Minimized; };
        SkinButton close=new SkinButton();
        ButtonArt(close,"Cerrar ventana",492,3,31,20); close.TabStop=false;
        close.Click += delegate { Close(); };
        Controls.AddRange(new Control[]{folder,browse,desktop,status,bar,install,cancel,min,close});
        AcceptButton=install; CancelButton=cancel;
        MouseDown += delegate (object s,MouseEventArgs e) {
            // A left press within the top 25 scaled units is handed to Windows as a caption drag,
            // so the window can be moved even though it has no border.
            if (e.Button == MouseButtons.Left && e.Y < 25*SkinScale) {
                ReleaseCapture();
                SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            }
        };
        glowTimer.Interval=50;
        glowTimer.Tick += delegate {
            // Pulse swings smoothly between 0 and 1. Dividing TickCount by 650 gives a period of
            // about 2π×650 ≈ 4084 ms.
            InstallerSkin.Pulse=(float)((Math.Sin(Environment.TickCount/650.0)+1)*.5);
            // Only four edge strips 10 scaled units wide and the two glowing buttons are
            // invalidated on each tick, rather than the whole form.
            int strip=(int)(10*SkinScale);
            Invalidate(new Rectangle(0,0,Width,strip));
            Invalidate(new Rectangle(0,Height-strip,Width,strip));
            Invalidate(new Rectangle(0,0,strip,Height));
            Invalidate(new Rectangle(Width-strip,0,strip,Height));
            install.Invalidate(); browse.Invalidate();
        };
        glowTimer.Start();
        FormClosed += delegate { glowTimer.Dispose(); };
        // Closing during an install is refused and turned into a cancellation. The user can close
        // the window once Run has finished.
        FormClosing += delegate (object s, FormClosingEventArgs e) { if (busy) { e.Cancel=true; token.Cancel(); status.Text="Cancelando..."; } };
    }
    async Task Run() {
        // These are declared outside the try so that the finally block can remove whatever staging
        // folder or downloaded archive is left over.
        string stage=null,cache=null,dest,parent;
        try {
            // Trailing separators are trimmed so that GetDirectoryName returns the real parent:
            // "C:\Games\X\" becomes "C:\Games\X", with parent "C:\Games". An unparseable path
            // shows a message and stops.
            dest=Path.GetFullPath(folder.Text.Trim()).TrimEnd(Path.DirectorySeparatorChar); parent=Path.GetDirectoryName(dest);
        } catch (Exception) { MessageBox.Show(this,"Selecciona una carpeta de instalación válida.",Text); return; }
        // A folder counts as an existing client only if it holds both Main.exe and Launcher.exe.
        bool existing=Directory.Exists(dest)&&File.Exists(Path.Combine(dest,"Main.exe"))&&File.Exists(Path.Combine(dest,"Launcher.exe"));
        // Any other existing folder or file at the target is refused. Run therefore writes only to
        // a path that does not exist yet or to a recognised client.
        if ((Directory.Exists(dest) || File.Exists(dest)) && !existing) { MessageBox.Show(this,"Elige una carpeta nueva o la carpeta de tu cliente MU BELLAREN.",Text); return; }
        if (existing && (File.GetAttributes(dest)&FileAttributes.ReparsePoint)!=0) { MessageBox.Show(this,"Selecciona una carpeta real del cliente.",Text); return; }
        // An empty or null parent leaves no place to create the staging folder next to the target,
        // so it is refused here.
        if (string.IsNullOrEmpty(parent)) { MessageBox.Show(this,"Selecciona una carpeta válida.",Text); return; }
        bool wantsDesktop=desktop.Checked;
        busy=true; desktop.Enabled=browse.Enabled=folder.Enabled=install.Enabled=false; cancel.Text="Cancelar"; token=new CancellationTokenSource();
        // The Progress instance is created on the UI thread, so reports from the background task
        // update the bar there. Values are clamped to the 0..100 range.
        IProgress<Tuple<int,string>> progress=new Progress<Tuple<int,string>>(p=>{ bar.Value=Math.Max(0,Math.Min(100,p.Item1)); status.Text=p.Item2; });
        Action<int,string> report=delegate(int n,string s) { progress.Report(Tuple.Create(n,s)); };
        try {
            await Task.Run(async delegate {
                Directory.CreateDirectory(parent);
                // The staging folder sits beside the target and has a unique GUID name, so the
                // later Directory.Move stays within the same parent directory.
                stage=Path.Combine(parent,".bellaren-install-"+Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stage);
                if (existing) {
                    // For an existing client, only a new launcher is staged. File.Replace then
                    // swaps it in and keeps the old one as launcher.previous.exe.
                    await Package.RefreshLauncher(stage,token.Token,report); token.Token.ThrowIfCancellationRequested();
                    string current=Path.Combine(dest,"Launcher.exe"); if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new IOException("Launcher no válido.");
                    File.Replace(Path.Combine(stage,"Launcher.exe"),current,Path.Combine(dest,"launcher.previous.exe"));
                    // Clearing stage after a step succeeds tells the finally block there is
                    // nothing left to remove.
                    Directory.Delete(stage); stage=null;
                } else {
                    string zip=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"MU-BELLAREN-Cliente-Limpio.zip");
                    // An archive next to the installer is preferred. Otherwise the archive with
                    // the same file name is downloaded from Package.Server to a uniquely named
                    // temp file, which is deleted in finally.
                    if (!File.Exists(zip)) { cache=Path.Combine(Path.GetTempPath(),"bellaren-"+Guid.NewGuid().ToString("N")+".zip"); await Package.Download(Package.Server+Path.GetFileName(zip),cache,token.Token,report,long.MaxValue); zip=cache; }
                    // The archive is compared against a fixed digest before extraction, and any
                    // mismatch aborts with a message asking the user to download it again.
                    if (Package.Digest(zip,token.Token,report)!="600f42e8f48f85fa66c28d1a0833ed36f06af495986e443a848d2407b0e0d4f7") throw new InvalidDataException("El ZIP está incompleto o no corresponde a esta versión. Vuelve a descargarlo.");
                    Package.Extract(zip,stage,token.Token,report);
                    await Package.RefreshLauncher(stage,token.Token,report); token.Token.ThrowIfCancellationRequested();
                    // The target appears only after the extraction and the launcher refresh have
                    // both finished, so a cancelled or failed run never leaves a partial install
                    // at the destination.
                    Directory.Move(stage,dest); stage=null;
                }
            });
            // Set before the shortcut step, so that a shortcut failure is reported as a partial
            // success in the catch block.
            completed=dest;
            if (wantsDesktop) {
                string link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"MU BELLAREN.lnk");
                // An existing shortcut is never overwritten. A new one gets a timestamp in its
                // name instead, for example "MU BELLAREN - 20240101-120000.lnk".
                if (File.Exists(link)) link=Path.Combine(Path.GetDirectoryName(link),"MU BELLAREN - "+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".lnk");
                Package.Shortcut(dest,link);
            }
            bar.Value=100; status.Text="Instalación completada. Ya puedes abrir MU BELLAREN."; install.Text="Abrir juego";
        } catch (OperationCanceledException) { status.Text="Instalación cancelada."; }
        catch (Exception e) { status.Text=completed==null?"No se pudo completar la instalación.":"Cliente instalado; no se pudo crear el acceso directo."; MessageBox.Show(this,e.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning); if (completed!=null) install.Text="Abrir juego"; }
        finally {
            // The recursive delete runs only on a folder that matches the staging pattern inside
            // the expected parent. Cleanup errors are swallowed so that they cannot hide the
            // outcome.
            try { if (stage!=null && Path.GetDirectoryName(stage)==parent && Path.GetFileName(stage).StartsWith(".bellaren-install-") && Directory.Exists(stage)) Directory.Delete(stage,true); } catch {}
            try { if (cache!=null && File.Exists(cache)) File.Delete(cache); } catch {}
            // After a success, the folder, browse and shortcut controls stay disabled, and only
            // the install and close buttons remain usable.
            busy=false; install.Enabled=true; desktop.Enabled=browse.Enabled=folder.Enabled=completed==null; cancel.Text="Cerrar"; token.Dispose();
        }
    }
}
}
