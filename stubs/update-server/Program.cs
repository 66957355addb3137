// Stand-in for the vendor's update host and release signing, for running the launcher on this
// machine. release-key.xml is a stand-in release key whose public half is ClassLaser/release.pub.
//   feed VERSION IMAGE OUT                  signed feed for IMAGE (the install's base.feed)
//   publish ROOT VERSION IMAGE [OLD_IMAGE...] core.bin, a CLD1 delta from each old image, channel.feed
//   serve ROOT                              HTTPS on 127.0.0.1:443 as updates.example, from ROOT, with a
//                                           self-signed certificate kept in updates.example.pfx and
//                                           written out as PEM to updates.example.crt
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

// The envelope Feed.Read takes: base64 body, '.', base64 PKCS#1 SHA-256 signature. The body is
// the version line, the image's sha256 line, then a row "<from hash> <patch hash>" per delta.
static byte[] Sign(string version, byte[] image, IEnumerable<string> deltas)
{
    var body = Encoding.ASCII.GetBytes(string.Concat(new[] { version, Digest(image) }.Concat(deltas).Select(l => l + "\n")));
    using var rsa = RSA.Create();
    rsa.FromXmlString(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-key.xml")));
    var sig = rsa.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    return Encoding.ASCII.GetBytes(Convert.ToBase64String(body) + "." + Convert.ToBase64String(sig) + "\n");
}

// CLD1: the magic, then records of mode byte and length; mode 0 copies from an offset of the
// old image, mode 1 inserts the bytes that follow. The common prefix and suffix are copied.
static byte[] Delta(byte[] old, byte[] image)
{
    int prefix = 0, suffix = 0;
    while (prefix < old.Length && prefix < image.Length && old[prefix] == image[prefix]) prefix++;
    while (suffix < old.Length - prefix && suffix < image.Length - prefix && old[^(suffix + 1)] == image[^(suffix + 1)]) suffix++;
    using var output = new MemoryStream();
    using var writer = new BinaryWriter(output);
    writer.Write(0x31444C43u);
    void Copy(int offset, int length) { if (length > 0) { writer.Write((byte)0); writer.Write(length); writer.Write(offset); } }
    Copy(0, prefix);
    int middle = image.Length - prefix - suffix;
    if (middle > 0) { writer.Write((byte)1); writer.Write(middle); writer.Write(image, prefix, middle); }
    Copy(old.Length - suffix, suffix);
    writer.Flush();
    return output.ToArray();
}

switch (args.FirstOrDefault())
{
    case "feed" when args.Length == 4:
        File.WriteAllBytes(args[3], Sign(args[1], File.ReadAllBytes(args[2]), []));
        return 0;
    case "publish" when args.Length >= 4:
    {
        string dir = Path.Combine(args[1], args[2]);
        byte[] image = File.ReadAllBytes(args[3]);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "core.bin"), image);
        var rows = new List<string>();
        foreach (string oldPath in args.Skip(4))
        {
            byte[] old = File.ReadAllBytes(oldPath), patch = Delta(old, image);
            string from = Digest(old);
            File.WriteAllBytes(Path.Combine(dir, from + ".cld"), patch);
            rows.Add(from + " " + Digest(patch));
        }
        File.WriteAllBytes(Path.Combine(args[1], "channel.feed"), Sign(args[2], image, rows));
        return 0;
    }
    case "serve" when args.Length == 2:
    {
        string root = Path.GetFullPath(args[1]);
        // The certificate is made once and kept, so the machine trusts the same one at every start.
        X509Certificate2 cert;
        if (File.Exists("updates.example.pfx")) cert = X509CertificateLoader.LoadPkcs12FromFile("updates.example.pfx", null);
        else
        {
            using var key = RSA.Create(2048);
            // A subject of its own for each certificate made: Mono's cert-sync keys its store by
            // subject, and would drop a new certificate whose subject an old one already has.
            var request = new CertificateRequest("CN=updates.example, O=stand-in " + Guid.NewGuid().ToString("N"), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("updates.example");
            request.CertificateExtensions.Add(names.Build());
            cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes("updates.example.pfx", cert.Export(X509ContentType.Pfx));
        }
        File.WriteAllText("updates.example.crt", cert.ExportCertificatePem() + "\n");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));
        var app = builder.Build();
        // The route leaves the query string aside; a path that leaves ROOT is not found.
        app.MapGet("/class-laser-updates/{**path}", (string path) =>
        {
            string file = Path.GetFullPath(Path.Combine(root, path ?? ""));
            return file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file)
                ? Results.Bytes(File.ReadAllBytes(file), "application/octet-stream")
                : Results.NotFound();
        });
        Console.WriteLine("serving " + root + "; certificate in updates.example.crt");
        app.Run();
        return 0;
    }
    default:
        Console.Error.WriteLine("usage: feed VERSION IMAGE OUT | publish ROOT VERSION IMAGE [OLD_IMAGE...] | serve ROOT");
        return 2;
}
