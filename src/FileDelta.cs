/*
 * Encodes a target file as changes against a basis file at the same byte offsets, and rebuilds the
 * target from the basis plus that encoding. Write compares the two streams in 64 KiB blocks. For
 * each block that differs, it emits one record holding the absolute start, the byte count and the
 * replacement bytes, then ends with a -1 terminator. Apply checks the header and each record,
 * copies unchanged gaps from the basis by seeking to the same offset, and copies record bytes from
 * the delta.
 */
using System;
using System.IO;
using System.Text;

public static class FileDelta
{
    // Small or temperamental files are cheaper to download in full. Large repeated container bytes usually
    // occur at the same logical offsets, so matching 64 KiB units safely selects the smaller range.
    public const int MinimumSize = 256 * 1024;
    /// <summary>
    /// Upper bound on the rebuilt target length in Apply; the update feed also uses it to cap full
    /// file downloads.
    /// </summary>
    public const int MaximumSize = 512 * 1024 * 1024;
    private const int BlockSize = 64 * 1024;
    private const int Format = 0x31444D41; // "AMD1", little-endian.

    /// <summary>
    /// The header is the format marker and then the target length as an int. Example: a block at
    /// offset 65536 that differs only in bytes 100 to 199 yields start 65636, count 100 and those
    /// 100 bytes.
    /// </summary>
    public static void Write(Stream basis, Stream target, Stream delta)
    {
        using (var oldReader = new BinaryReader(basis, Encoding.UTF8, true))
        using (var newReader = new BinaryReader(target, Encoding.UTF8, true))
        using (var writer = new BinaryWriter(delta, Encoding.UTF8, true))
        {
            writer.Write(Format);
            writer.Write((int)target.Length);
            for (var offset = 0; offset < target.Length; offset += BlockSize)
            {
                var current = newReader.ReadBytes(BlockSize);
                // Reads as many basis bytes as the target block holds; near the end of the basis
                // this returns fewer, and the target bytes past that point count as changed.
                var old = oldReader.ReadBytes(current.Length);
                var first = 0;
                var last = current.Length;
                while (first < old.Length && old[first] == current[first]) first++;
                // A block is skipped only when every one of its target bytes has a matching basis
                // byte.
                if (first == last) continue;
                while (last > first && last <= old.Length && old[last - 1] == current[last - 1]) last--;
                writer.Write(offset + first);
                writer.Write(last - first);
                writer.Write(current, first, last - first);
            }
            writer.Write(-1);
        }
    }

    public static void Apply(Stream basis, Stream delta, Stream target)
    {
        var buffer = new byte[BlockSize];
        using (var reader = new BinaryReader(delta, Encoding.UTF8, true))
        {
            if (reader.ReadInt32() != Format) throw new InvalidDataException("Invalid update delta format.");
            var targetLength = reader.ReadInt32();
            var copied = 0;
            if (targetLength < 0 || targetLength > MaximumSize) throw new InvalidDataException("Invalid update delta size.");
            int start;
            while ((start = reader.ReadInt32()) != -1)
            {
                var count = reader.ReadInt32();
                // Records must be ascending, must not overlap and must lie within the target; a
                // start equal to copied means there is no basis gap to fill.
                if (start < copied || start > targetLength || count < 1 || count > BlockSize || count > targetLength - start)
                    throw new InvalidDataException("Invalid update delta range.");
                CopyBasis(basis, target, buffer, copied, start);
                CopyExactly(delta, target, buffer, count);
                copied = start + count;
            }
            CopyBasis(basis, target, buffer, copied, targetLength);
            // Any bytes after the terminator mark the delta as malformed.
            if (delta.ReadByte() != -1) throw new InvalidDataException("Unexpected update delta data.");
        }
    }

    private static void CopyBasis(Stream basis, Stream target, byte[] buffer, int start, int end)
    {
        if (start == end) return;
        // Unchanged bytes sit at the same offset in the basis, so the basis must be seekable; a
        // basis that is too short fails with EndOfStreamException.
        basis.Position = start;
        CopyExactly(basis, target, buffer, end - start);
    }

    private static void CopyExactly(Stream input, Stream output, byte[] buffer, int remaining)
    {
        // Loops because Read may return fewer bytes than asked for; a zero read means the input
        // ended early.
        while (remaining > 0)
        {
            var read = input.Read(buffer, 0, Math.Min(remaining, buffer.Length));
            if (read == 0) throw new EndOfStreamException("Incomplete update delta.");
            output.Write(buffer, 0, read);
            remaining -= read;
        }
    }
}
internal enum ButtonStyle { Secondary, Primary, Warning }

internal enum SealStyle { Link, Action, Play, Round }
