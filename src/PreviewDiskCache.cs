/*
 * Stores rendered creature portraits as PNG files on disk, keyed by a stamp and a prefab name, and
 * checks on both read and write that the bytes are a PNG of the requested square size.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SoltaTor;

public static class PreviewDiskCache {
    public const string Revision = "portraits-v1";

    public static string Hash(string value) {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "").ToLowerInvariant();
    }

    public static string PathFor(string root, string stamp, string prefab, int size) {
        // Both inputs are hashed to lowercase hex and cut short, so a changed stamp moves to a new
        // folder; any size other than 128 lands in the "256" folder.
        return Path.Combine(root, Revision, Hash(stamp).Substring(0, 24), size == 128 ? "128" : "256", Hash(prefab).Substring(0, 32) + ".png");
    }

    public static byte[] Read(string path, int size) {
        if (!File.Exists(path)) return null;
        long length = new FileInfo(path).Length;
        // The length is checked before reading, so files smaller than a PNG header or over 1 MiB
        // are never loaded.
        if (length < 24 || length > 1024 * 1024) return null;
        var data = File.ReadAllBytes(path);
        return HasDimensions(data, size) ? data : null;
    }

    public static void Write(string path, byte[] bytes, int size) {
        if (!HasDimensions(bytes, size)) throw new InvalidDataException("Unexpected creature portrait dimensions.");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    public static bool HasDimensions(byte[] bytes, int size) {
        if (bytes == null || bytes.Length < 24 || bytes.Length > 1024 * 1024 || size != 128 && size != 256) return false;
        byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        for (int i = 0; i < signature.Length; i++) if (bytes[i] != signature[i]) return false;
        // Bytes 12 to 15 must be the IHDR chunk type, which holds the width at 16 and the height
        // at 20.
        if (bytes[12] != 'I' || bytes[13] != 'H' || bytes[14] != 'D' || bytes[15] != 'R') return false;
        return Number(bytes, 16) == (uint)size && Number(bytes, 20) == (uint)size;
    }

    private static uint Number(byte[] bytes, int start) {
        // Big-endian read: bytes 0,0,1,0 give 256.
        return ((uint)bytes[start] << 24) | ((uint)bytes[start + 1] << 16) | ((uint)bytes[start + 2] << 8) | bytes[start + 3];
    }
}
