using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal sealed class Feed
{
    internal Version Version;
    internal string Hash;
    internal Dictionary<string, string> Deltas = new Dictionary<string, string>();

    internal static string Digest(byte[] bytes)
    {
        using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
    internal static Feed Read(byte[] envelope)
    {
        if (envelope.Length > 65536) throw new InvalidDataException();
        string text = Encoding.ASCII.GetString(envelope).Trim();
        var parts = text.Split('.');
        if (parts.Length != 2) throw new InvalidDataException();
        byte[] body = Convert.FromBase64String(parts[0]), sig = Convert.FromBase64String(parts[1]);
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            using (var r = new StreamReader(typeof(Feed).Assembly.GetManifestResourceStream("release.pub"))) rsa.FromXmlString(r.ReadToEnd());
            if (!rsa.VerifyData(body, "SHA256", sig)) throw new InvalidDataException("Signature");
        }
        var lines = Encoding.ASCII.GetString(body).TrimEnd('\n').Split('\n');
        if (lines.Length < 2 || !Regex.IsMatch(lines[0], @"^\d{1,5}\.\d{1,5}\.\d{1,5}$") || !IsHash(lines[1])) throw new InvalidDataException();
        var feed = new Feed { Version = new Version(lines[0]), Hash = lines[1] };
        for (int i = 2; i < lines.Length; i++)
        {
            var row = lines[i].Split(' ');
            if (row.Length != 2 || !IsHash(row[0]) || !IsHash(row[1])) throw new InvalidDataException();
            feed.Deltas.Add(row[0], row[1]);
        }
        return feed;
    }
    private static bool IsHash(string s) { return Regex.IsMatch(s, "^[a-f0-9]{64}$"); }
}

internal static class Launcher
{
    const string Origin = "https://updates.example/class-laser-updates/";
    const int Limit = 8 * 1024 * 1024;

    internal static byte[] Fetch(string path, int limit)
    {
        var request = (HttpWebRequest)WebRequest.Create(Origin + path);
        request.AllowAutoRedirect = false; request.Timeout = 4500; request.ReadWriteTimeout = 4500;
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var buffer = new MemoryStream())
        {
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new IOException();
            var block = new byte[8192]; int read;
            while ((read = stream.Read(block, 0, block.Length)) > 0)
            {
                if (buffer.Length + read > limit) throw new InvalidDataException();
                buffer.Write(block, 0, read);
            }
            return buffer.ToArray();
        }
    }
    internal static byte[] Patch(byte[] source, byte[] patch)
    {
        using (var reader = new BinaryReader(new MemoryStream(patch)))
        using (var output = new MemoryStream())
        {
            if (reader.ReadUInt32() != 0x31444C43) throw new InvalidDataException();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                byte mode = reader.ReadByte(); int length = reader.ReadInt32();
                if (length <= 0 || output.Length + length > Limit) throw new InvalidDataException();
                if (mode == 0)
                {
                    int offset = reader.ReadInt32();
                    if (offset < 0 || (long)offset + length > source.Length) throw new InvalidDataException();
                    output.Write(source, offset, length);
                }
                else if (mode == 1)
                {
                    byte[] data = reader.ReadBytes(length);
                    if (data.Length != length) throw new EndOfStreamException();
                    output.Write(data, 0, length);
                }
                else throw new InvalidDataException();
            }
            return output.ToArray();
        }
    }
    static void Save(string path, byte[] data)
    {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, data);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    internal static string Select(string dir, string seed, ref Feed current)
    {
        try
        {
            var candidate = Feed.Read(File.ReadAllBytes(Path.Combine(dir, "active.feed")));
            string path = Path.Combine(dir, candidate.Hash + ".exe");
            if (candidate.Version > current.Version && Feed.Digest(File.ReadAllBytes(path)) == candidate.Hash)
            {
                current = candidate; return path;
            }
        }
        catch (Exception) { }
        return seed;
    }
    internal static void Update(string dir, string baseline, Feed current, Func<string, int, byte[]> get)
    {
        byte[] raw = get("channel.feed?t=" + DateTime.UtcNow.Ticks, 65536);
        Feed remote = Feed.Read(raw);
        if (remote.Version <= current.Version) return;
        string root = remote.Version + "/"; byte[] image = null;
        string expected;
        if (remote.Deltas.TryGetValue(current.Hash, out expected))
        {
            byte[] local = File.ReadAllBytes(baseline);
            if (Feed.Digest(local) == current.Hash)
            {
                byte[] patch = get(root + current.Hash + ".cld", Limit);
                if (Feed.Digest(patch) != expected) throw new InvalidDataException("Patch hash");
                image = Patch(local, patch);
            }
        }
        if (image == null) image = get(root + "core.bin", Limit);
        if (Feed.Digest(image) != remote.Hash) throw new InvalidDataException("Image hash");
        Directory.CreateDirectory(dir);
        Save(Path.Combine(dir, remote.Hash + ".exe"), image);
        Save(Path.Combine(dir, "active.feed"), raw);
    }

    [STAThread]
    static void Main()
    {
        string appDir = AppDomain.CurrentDomain.BaseDirectory;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SampleVendor", "ClassLaser", "updates");
        Feed baseline = Feed.Read(File.ReadAllBytes(Path.Combine(appDir, "base.feed")));
        string seed = Path.Combine(appDir, "LaserCore.exe");
        string active = Select(dir, seed, ref baseline);
        var start = new ProcessStartInfo(active);
        start.WorkingDirectory = appDir; start.UseShellExecute = false;
        Process.Start(start);
        try
        {
            using (var mutex = new Mutex(false, "Local\\ClassLaser.ReleaseCheck.v1"))
            {
                bool held;
                try { held = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { held = true; }
                if (!held) return;
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    Update(dir, active, baseline, Fetch);
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
        catch (Exception) { }
    }
}
