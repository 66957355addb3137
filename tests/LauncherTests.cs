using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public sealed class LauncherTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "laser-tests-" + Guid.NewGuid().ToString("N"));
    readonly string updates, server, installed;
    readonly byte[] seed = Encoding.ASCII.GetBytes("installed core image");

    public LauncherTests()
    {
        updates = Path.Combine(dir, "updates"); server = Path.Combine(dir, "server"); installed = Path.Combine(dir, "LaserCore.exe");
        Directory.CreateDirectory(Path.Combine(server, "1.1.0"));
        File.WriteAllBytes(installed, seed);
    }
    public void Dispose() { Directory.Delete(dir, true); }

    static byte[] Envelope(string body)
    {
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-key.xml")));
            byte[] data = Encoding.ASCII.GetBytes(body);
            return Encoding.ASCII.GetBytes(Convert.ToBase64String(data) + "." + Convert.ToBase64String(rsa.SignData(data, "SHA256")));
        }
    }
    static byte[] Signed(string version, byte[] image, params string[] rows)
    {
        return Envelope(version + "\n" + Feed.Digest(image) + "\n" + string.Concat(rows.Select(r => r + "\n")));
    }
    // CLD1: copy `length` bytes from `offset` of the source, then insert `tail`.
    static byte[] Cld(int offset, int length, byte[] tail)
    {
        using (var m = new MemoryStream())
        using (var w = new BinaryWriter(m))
        {
            w.Write(0x31444C43u); w.Write((byte)0); w.Write(length); w.Write(offset);
            w.Write((byte)1); w.Write(tail.Length); w.Write(tail);
            w.Flush(); return m.ToArray();
        }
    }
    Feed Installed() { return Feed.Read(Signed("1.0.0", seed)); }
    void Publish(string name, byte[] data) { File.WriteAllBytes(Path.Combine(server, name), data); }
    byte[] Get(string path, int limit) { return File.ReadAllBytes(Path.Combine(server, path.Split('?')[0])); }

    [Fact]
    public void Start_takes_a_newer_verified_update_else_the_installed_core()
    {
        byte[] image = Encoding.ASCII.GetBytes("newer core");
        Directory.CreateDirectory(updates);
        File.WriteAllBytes(Path.Combine(updates, "active.feed"), Signed("1.1.0", image));
        string path = Path.Combine(updates, Feed.Digest(image) + ".exe");
        File.WriteAllBytes(path, image);
        var current = Installed();
        Assert.Equal(path, Launcher.Select(updates, installed, ref current));
        Assert.Equal(new Version(1, 1, 0), current.Version);

        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("altered core"));
        current = Installed();
        Assert.Equal(installed, Launcher.Select(updates, installed, ref current));
        Assert.Equal(new Version(1, 0, 0), current.Version);
    }

    [Fact]
    public void Update_builds_the_image_through_a_delta_and_the_next_start_takes_it()
    {
        byte[] patch = Cld(0, 9, Encoding.ASCII.GetBytes(" v1.1")), image = Encoding.ASCII.GetBytes("installed v1.1");
        Publish("1.1.0/" + Feed.Digest(seed) + ".cld", patch);
        Publish("channel.feed", Signed("1.1.0", image, Feed.Digest(seed) + " " + Feed.Digest(patch)));
        Launcher.Update(updates, installed, Installed(), Get);
        string path = Path.Combine(updates, Feed.Digest(image) + ".exe");
        Assert.Equal(image, File.ReadAllBytes(path));
        var current = Installed();
        Assert.Equal(path, Launcher.Select(updates, installed, ref current));
    }

    [Fact]
    public void Update_takes_the_whole_image_when_no_delta_fits_the_installed_core()
    {
        byte[] image = Encoding.ASCII.GetBytes("whole newer core"), other = Encoding.ASCII.GetBytes("another old core");
        Publish("1.1.0/core.bin", image);
        Publish("channel.feed", Signed("1.1.0", image, Feed.Digest(other) + " " + Feed.Digest(image)));
        Launcher.Update(updates, installed, Installed(), Get);
        Assert.Equal(image, File.ReadAllBytes(Path.Combine(updates, Feed.Digest(image) + ".exe")));
        Assert.True(File.Exists(Path.Combine(updates, "active.feed")));
    }

    [Fact]
    public void Update_saves_nothing_for_a_wrong_image_or_a_feed_that_is_not_newer()
    {
        Publish("1.1.0/core.bin", Encoding.ASCII.GetBytes("tampered core"));
        Publish("channel.feed", Signed("1.1.0", Encoding.ASCII.GetBytes("signed core")));
        Assert.Throws<InvalidDataException>(() => Launcher.Update(updates, installed, Installed(), Get));
        Assert.False(Directory.Exists(updates));

        byte[] image = Encoding.ASCII.GetBytes("same version core");
        Directory.CreateDirectory(Path.Combine(server, "1.0.0"));
        Publish("1.0.0/core.bin", image);
        Publish("channel.feed", Signed("1.0.0", image));
        Launcher.Update(updates, installed, Installed(), Get);
        Assert.False(Directory.Exists(updates));
    }

    [Fact]
    public void Feed_refuses_a_changed_body_and_a_malformed_line()
    {
        string[] parts = Encoding.ASCII.GetString(Signed("1.0.0", seed)).Split('.');
        string forged = Convert.ToBase64String(Encoding.ASCII.GetBytes("9.0.0\n" + Feed.Digest(seed) + "\n"));
        Assert.Throws<InvalidDataException>(() => Feed.Read(Encoding.ASCII.GetBytes(forged + "." + parts[1])));
        Assert.Throws<InvalidDataException>(() => Feed.Read(Signed("1.0.0", seed, "not-a-hash " + Feed.Digest(seed))));
    }

    [Fact]
    public void Patch_refuses_a_bad_magic_and_a_copy_past_the_source()
    {
        Assert.Throws<InvalidDataException>(() => Launcher.Patch(seed, new byte[] { 1, 2, 3, 4 }));
        Assert.Throws<InvalidDataException>(() => Launcher.Patch(seed, Cld(seed.Length - 2, 4, new byte[1])));
    }
}
