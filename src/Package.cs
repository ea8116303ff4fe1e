using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalvoTix {
/// <summary>
/// The steps of Wizard.Run: download, checksum, extraction, launcher refresh and desktop shortcut.
/// Each long step reports a percent and a status line through report.
/// </summary>
public static class Package {
    // DOWNLOAD_SERVER points a run or a test at another server, such as the stand-in in stubs/.
    public static string Server { get { return Environment.GetEnvironmentVariable("DOWNLOAD_SERVER") ?? "https://downloads.example/"; } }

    static async Task<HttpResponseMessage> Get(HttpClient http, string url, CancellationToken token) {
        HttpResponseMessage r=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token);
        if (!r.IsSuccessStatusCode) { r.Dispose(); throw new HttpRequestException("El servidor respondió "+(int)r.StatusCode+" ("+r.ReasonPhrase+") para "+url); }
        return r;
    }

    public static async Task Download(string url, string path, CancellationToken token, Action<int,string> report, long maxBytes) {
        using (HttpClient http=new HttpClient()) using (HttpResponseMessage r=await Get(http,url,token)) {
            long? total=r.Content.Headers.ContentLength;
            if (total>maxBytes) throw new InvalidDataException("La descarga es más grande de lo esperado.");
            using (Stream input=await r.Content.ReadAsStreamAsync()) using (FileStream output=File.Create(path)) {
                byte[] buffer=new byte[81920]; long done=0; int n;
                while ((n=await input.ReadAsync(buffer,0,buffer.Length,token))>0) {
                    // The length is checked on the bytes read too, for a body without Content-Length.
                    done+=n; if (done>maxBytes) throw new InvalidDataException("La descarga es más grande de lo esperado.");
                    await output.WriteAsync(buffer,0,n,token);
                    if (total>0) report((int)(done*100/total.Value),"Descargando... "+done/1048576+" de "+total.Value/1048576+" MB");
                }
            }
        }
    }

    public static string Digest(string path, CancellationToken token, Action<int,string> report) {
        using (SHA256 sha=SHA256.Create()) using (FileStream input=File.OpenRead(path)) {
            byte[] buffer=new byte[1048576]; long done=0; int n;
            while ((n=input.Read(buffer,0,buffer.Length))>0) {
                token.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer,0,n,null,0); done+=n;
                report((int)(done*100/input.Length),"Verificando archivo...");
            }
            sha.TransformFinalBlock(buffer,0,0);
            return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();
        }
    }

    public static void Extract(string zip, string stage, CancellationToken token, Action<int,string> report) {
        string root=Path.GetFullPath(stage).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        using (ZipArchive archive=ZipFile.OpenRead(zip)) {
            int done=0;
            foreach (ZipArchiveEntry entry in archive.Entries) {
                token.ThrowIfCancellationRequested();
                // An entry such as "../x" would land outside stage, and is refused.
                string target=Path.GetFullPath(Path.Combine(root,entry.FullName));
                if (!target.StartsWith(root,StringComparison.Ordinal)) throw new IOException("El ZIP contiene una ruta no válida: "+entry.FullName);
                if (entry.Name.Length==0) Directory.CreateDirectory(target);
                else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target); }
                report(++done*100/archive.Entries.Count,"Extrayendo archivos...");
            }
        }
    }

    public static async Task RefreshLauncher(string stage, CancellationToken token, Action<int,string> report) {
        LauncherRelease release;
        using (HttpClient http=new HttpClient()) using (HttpResponseMessage r=await Get(http,Server+"launcher.json",token))
            release=(LauncherRelease)new DataContractJsonSerializer(typeof(LauncherRelease)).ReadObject(await r.Content.ReadAsStreamAsync());
        string status="Descargando launcher (revisión "+release.revision+")...", temp=Path.Combine(stage,"launcher-"+Guid.NewGuid().ToString("N")+".tmp");
        report(0,status);
        try {
            await Download(release.url,temp,token,delegate(int n,string s) { report(n,status); },release.size);
            if (new FileInfo(temp).Length!=release.size || Digest(temp,token,report)!=release.sha256) throw new InvalidDataException("El launcher descargado no corresponde a la versión publicada.");
            string launcher=Path.Combine(stage,"Launcher.exe");
            File.Delete(launcher); File.Move(temp,launcher);
        } catch { File.Delete(temp); throw; }
    }

    public static void Shortcut(string dest, string link) {
        byte[] target=Encoding.Default.GetBytes(Path.Combine(dest,"Launcher.exe"));
        using (BinaryWriter w=new BinaryWriter(File.Create(link))) {
            // ShellLinkHeader: size, CLSID, LinkFlags HasLinkInfo|HasWorkingDir|IsUnicode, zero
            // attributes, times, file size and icon, ShowCommand 1, zero hot key and reserved fields.
            w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()); w.Write(0x92); w.Write(new byte[36]); w.Write(1); w.Write(new byte[12]);
            // LinkInfo with VolumeIDAndLocalBasePath: the 0x1C header, a 17-byte VolumeID for a fixed
            // drive with an empty label, the NUL-terminated local base path and an empty suffix.
            w.Write(0x1C+17+target.Length+2); w.Write(0x1C); w.Write(1); w.Write(0x1C); w.Write(0x1C+17); w.Write(0); w.Write(0x1C+17+target.Length+1);
            w.Write(17); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
            w.Write(target); w.Write((byte)0); w.Write((byte)0);
            // StringData WORKING_DIR: a count of UTF-16 characters, then the characters; then the
            // terminal block.
            w.Write((ushort)dest.Length); w.Write(Encoding.Unicode.GetBytes(dest)); w.Write(0);
        }
    }
}
}
