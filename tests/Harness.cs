using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CalvoTix.Tests {
/// <summary>
/// Starts stubs/serve on a free port, points DOWNLOAD_SERVER at it, and stops it by its process id.
/// </summary>
public class StandIn : IDisposable {
    public static readonly string Root=FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public readonly string Url;
    readonly Process server;
    static string FindRoot(string dir) { return File.Exists(Path.Combine(dir,"stubs","serve")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))); }
    public StandIn() { server=Serve("bash",Path.Combine(Root,"stubs","serve")+" {0}",out Url); Environment.SetEnvironmentVariable("DOWNLOAD_SERVER",Url); }
    // Starts a server whose arguments take the port as {0}, and waits until it serves launcher.json.
    public static Process Serve(string file, string args, out string url) {
        TcpListener free=new TcpListener(IPAddress.Loopback,0); free.Start(); int port=((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        url="http://127.0.0.1:"+port+"/";
        Process p=Process.Start(new ProcessStartInfo(file,string.Format(args,port)){UseShellExecute=false});
        for (int i=0;i<600;i++) { try { Get(url+"launcher.json"); return p; } catch (WebException) { Thread.Sleep(100); } }
        p.Kill(); throw new TimeoutException(file+" "+args+" did not start");
    }
    public static byte[] Get(string url) { using (WebClient c=new WebClient()) return c.DownloadData(url); }
    public void Dispose() { server.Kill(); }
}
[CollectionDefinition("server")] public class ServerCollection : ICollectionFixture<StandIn> {}

/// <summary>
/// A Wizard shown on the tests' one UI thread and driven through its own controls, as a user would.
/// </summary>
public class Ui : IDisposable {
    static readonly Control host=Host();
    static Control Host() {
        Control c=null; ManualResetEvent ready=new ManualResetEvent(false);
        Thread t=new Thread(delegate() { c=new Control(); c.CreateControl(); ready.Set(); Application.Run(); }){IsBackground=true};
        t.SetApartmentState(ApartmentState.STA); t.Start(); ready.WaitOne(); return c;
    }
    public static T On<T>(Func<T> f) { return (T)host.Invoke(f); }
    public readonly Wizard Wizard;
    public readonly List<string> Messages=new List<string>();
    public Ui(string folder, bool desktop) {
        Wizard=On(delegate { Wizard w=new Wizard(); w.Show(); return w; });
        On(delegate { Field<TextBox>("folder").Text=folder; return Field<SkinCheck>("desktop").Checked=desktop; });
    }
    public T Field<T>(string name) { return (T)typeof(Wizard).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(Wizard); }
    public string Status { get { return On(() => Field<SkinStatus>("status").Text); } }
    public void Press(string button) { host.BeginInvoke((Action)delegate { Field<SkinButton>(button).PerformClick(); }); }
    // Waits until a Run has started and ended, closing each message box it shows and keeping its text.
    public void WaitRun() {
        for (int i=0;i<600;i++,Thread.Sleep(100)) if (On(delegate {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f!=Wizard).ToList()) {
                FieldInfo text=f.GetType().GetField("msgbox_text",BindingFlags.NonPublic|BindingFlags.Instance);
                Messages.Add(text!=null ? (string)text.GetValue(f) : f.Text); f.Close();
            }
            return Field<CancellationTokenSource>("token")!=null && !Field<bool>("busy");
        })) return;
        throw new TimeoutException("the install did not end");
    }
    public void Dispose() { On(delegate { if (!Wizard.IsDisposed) Wizard.Close(); return 0; }); }
}

/// <summary>A temporary folder for one test, deleted after it.</summary>
public class InTemp : IDisposable {
    public readonly string Temp=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"installer-test-"+Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() { Directory.Delete(Temp,true); }
}
}
