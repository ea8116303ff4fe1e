/*
 * Tests Package's digest, extraction and download directly against the HTTP server that the shared
 * StandIn fixture starts. Each test works in its own temporary folder from InTemp, which is
 * deleted afterwards, and passes a reporter that ignores all progress.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CalvoTix.Tests {
[Collection("server")]
public class PackageTests : InTemp {
    readonly StandIn server;
    public PackageTests(StandIn server) { this.server=server; }
    static readonly Action<int,string> Quiet=delegate {};

    [Fact] public void DigestIsTheLowercaseSha256OfTheWholeFile() {
        // At 3 MB plus 5 bytes, Digest reads three full 1 MB buffers and then a 5-byte remainder,
        // so the partial last read must also be hashed.
        byte[] data=new byte[3*1048576+5]; new Random(1).NextBytes(data);
        string file=Path.Combine(Temp,"data.bin"); File.WriteAllBytes(file,data);
        using (SHA256 sha=SHA256.Create()) Assert.Equal(string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2"))),Package.Digest(file,CancellationToken.None,Quiet));
    }

    [Fact] public void ExtractRebuildsSubfoldersAndRefusesEntriesOutsideStage() {
        string zip=Path.Combine(Temp,"cliente.zip"), evil=Path.Combine(Temp,"fuera.zip"), stage=Path.Combine(Temp,"stage");
        // The entry sits two folders deep, so Extract must create Data and Data/sub before writing
        // the file.
        using (ZipArchive z=ZipFile.Open(zip,ZipArchiveMode.Create)) using (StreamWriter w=new StreamWriter(z.CreateEntry("Data/sub/file.txt").Open())) w.Write("contenido");
        Package.Extract(zip,stage,CancellationToken.None,Quiet);
        Assert.Equal("contenido",File.ReadAllText(Path.Combine(stage,"Data","sub","file.txt")));
        // This entry resolves to Temp/outside.txt, one level above stage2, so Extract throws
        // before writing it.
        using (ZipArchive z=ZipFile.Open(evil,ZipArchiveMode.Create)) z.CreateEntry("../outside.txt");
        Assert.Throws<IOException>(() => Package.Extract(evil,Path.Combine(Temp,"stage2"),CancellationToken.None,Quiet));
        Assert.False(File.Exists(Path.Combine(Temp,"outside.txt")));
    }

    [Fact] public async Task DownloadRefusesALargerBodyAndAFailedStatus() {
        // With a 100-byte limit the served Launcher.exe is refused, either by the Content-Length
        // check or by the running byte count.
        await Assert.ThrowsAsync<InvalidDataException>(() => Package.Download(server.Url+"Launcher.exe",Path.Combine(Temp,"a"),CancellationToken.None,Quiet,100));
        // An unlimited size leaves only the status check, and Get puts the numeric code in its
        // message.
        Exception e=await Assert.ThrowsAsync<HttpRequestException>(() => Package.Download(server.Url+"missing",Path.Combine(Temp,"b"),CancellationToken.None,Quiet,long.MaxValue));
        Assert.Contains("404",e.Message);
    }
}
}
