/*
 * Checks the rules the launcher enforces on releases. FileDelta patches must rebuild their target
 * and reject damaged input with specific messages. ValidateRelease must refuse manifests with a
 * wrong realm, duplicate paths, malformed hashes, unmanaged paths or a wrong core. Safe must map a
 * release path to a file under the root, refusing escapes, odd names and symbolic links. The
 * helpers build deltas and releases in memory, so each refused case differs from a valid one in a
 * single field.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ReleaseRulesTests
{
    /// <summary>
    /// Produces a delta that turns basis into target. Apply runs it back through FileDelta.Apply,
    /// so each round trip can be compared with the target.
    /// </summary>
    static byte[] Patch(byte[] basis, byte[] target)
    {
        using (var delta = new MemoryStream())
        {
            FileDelta.Write(new MemoryStream(basis), new MemoryStream(target), delta);
            return delta.ToArray();
        }
    }

    static byte[] Apply(byte[] basis, byte[] delta)
    {
        using (var target = new MemoryStream())
        {
            FileDelta.Apply(new MemoryStream(basis), new MemoryStream(delta), target);
            return target.ToArray();
        }
    }

    [Fact]
    public void Patches_rebuild_the_target_and_bad_patches_are_refused()
    {
        // The fixed seed gives the same basis on every run. The target keeps the first 200000
        // basis bytes, then adds 150000 zeros (350000 bytes, longer than the 300000-byte basis).
        // It also flips one bit at 5 and at 140000, so the patch must both reuse ranges of the
        // basis and carry new bytes.
        var random = new Random(7);
        var basis = new byte[300000];
        random.NextBytes(basis);
        var target = basis.Take(200000).Concat(new byte[150000]).ToArray();
        target[5] ^= 1;
        target[140000] ^= 1;
        byte[] delta = Patch(basis, target);
        Assert.Equal(target, Apply(basis, delta));
        // Growing a 3-byte basis to 5 bytes checks that data past the end of the basis is carried
        // in the patch.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, Apply(new byte[] { 1, 2, 3 }, Patch(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 3, 4, 5 })));
        var wrongFormat = (byte[])delta.Clone();
        // A flipped bit in the first byte must be caught by the format check before any record is
        // applied.
        wrongFormat[0] ^= 1;
        Assert.Equal("Invalid update delta format.", Assert.Throws<InvalidDataException>(() => Apply(basis, wrongFormat)).Message);
        // Target length 10, then a record at 8 of 5 bytes that runs past it.
        byte[] pastEnd = new[] { 0x31444D41, 10, 8, 5 }.SelectMany(BitConverter.GetBytes).Concat(new byte[5]).Concat(BitConverter.GetBytes(-1)).ToArray();
        Assert.Equal("Invalid update delta range.", Assert.Throws<InvalidDataException>(() => Apply(basis, pastEnd)).Message);
        // One stray byte after a complete delta is refused rather than ignored.
        Assert.Equal("Unexpected update delta data.", Assert.Throws<InvalidDataException>(() => Apply(basis, delta.Concat(new byte[1]).ToArray())).Message);
        // Cutting off the last 10 bytes makes the reader run out of data. That shows up as
        // EndOfStreamException, not as one of the InvalidDataException messages above.
        Assert.Throws<EndOfStreamException>(() => Apply(basis, delta.Take(delta.Length - 10).ToArray()));
    }

    static Release Release(ReleaseFile[] files, ReleaseFile[] baseFiles = null, ReleaseFile[] coreFiles = null, string realm = "GRAND MU X100")
    {
        return new Release { realm = realm, version = "1.0", files = files, baseFiles = baseFiles, coreFiles = coreFiles };
    }

    /// <summary>
    /// Every test file gets a well-formed hash of 64 'A' characters, so only the path or the field
    /// under test varies.
    /// </summary>
    static ReleaseFile File(string path) { return new ReleaseFile { path = path, sha256 = new string('A', 64) }; }

    static string Refusal(Release release) { return Assert.Throws<InvalidDataException>(() => ClientFiles.ValidateRelease(release)).Message; }

    [Fact]
    public void Releases_outside_the_rules_are_refused()
    {
        var item = File("Data/Local/item.bmd");
        // A valid release with one file, one base file and the three core names passes. The
        // returned files has 5 entries (1 + 1 + 3), so validation folds base and core files into
        // files.
        Assert.Equal(5, ClientFiles.ValidateRelease(Release(new[] { item }, new[] { File("Data/Local/Gate.bmd") },
            new[] { File("main.exe"), File("A27.dll"), File("MUCollectData.exe") })).files.Length);
        Assert.Equal("Invalid DalnoTec Non-Reset release.", Refusal(Release(new[] { item }, realm: "Another realm")));
        // Paths are compared without regard to case, so two spellings of the same path count as a
        // duplicate.
        Assert.Equal("Invalid release file.", Refusal(Release(new[] { item, File("data/local/ITEM.bmd") })));
        // A hash that is not 64 characters long is refused with the same message as a duplicate
        // path.
        Assert.Equal("Invalid release file.", Refusal(Release(new[] { new ReleaseFile { path = item.path, sha256 = "abc" } })));
        Assert.Equal("File outside the managed update paths.", Refusal(Release(new[] { File("Data/Player/player.bmd") })));
        Assert.Equal("Invalid DalnoTec base file.", Refusal(Release(new[] { item }, new[] { File("Data/Local/Unlisted.bmd") })));
        // Core files must be exactly main.exe, A27.dll and MUCollectData.exe. Any other name is
        // refused, and main.exe alone is incomplete.
        Assert.Equal("Invalid Arcade27 core file.", Refusal(Release(new[] { item }, coreFiles: new[] { File("other.exe") })));
        Assert.Equal("Incomplete Arcade27 core.", Refusal(Release(new[] { item }, coreFiles: new[] { File("main.exe") })));
    }

    [Fact]
    public void Paths_that_leave_the_root_or_pass_through_links_are_refused()
    {
        string root = StandInClient.Root;
        // Inside the root, with this system's separator.
        Assert.Equal(Path.Combine(root, "Data", "Local", "item.bmd"), ClientFiles.Safe(root, "Data/Local/item.bmd"));
        // Parent steps, empty segments, rooted paths, names ending in a dot or a space, and the
        // empty string all get one message.
        foreach (string path in new[] { "../outside", "Data//item.bmd", "/etc/passwd", "Data/item.", "Data/item ", "" })
            Assert.Equal("Invalid release path.", Assert.Throws<InvalidDataException>(() => ClientFiles.Safe(root, path)).Message);
        string linked = Path.Combine(root, "Linked");
        // Removes a link left by an earlier run, so ln can create it again.
        if (Directory.Exists(linked)) Directory.Delete(linked);
        // Uses the ln and rm commands, so this case needs a system that provides them. The link
        // points at /tmp, outside the root, and Safe must refuse to pass through it even for a
        // file beneath it.
        System.Diagnostics.Process.Start("ln", "-s /tmp " + linked).WaitForExit();
        try
        {
            Assert.Equal("Linked release directory refused.", Assert.Throws<InvalidDataException>(() => ClientFiles.Safe(root, "Linked/file")).Message);
        }
        finally { System.Diagnostics.Process.Start("rm", linked).WaitForExit(); }
    }
}
