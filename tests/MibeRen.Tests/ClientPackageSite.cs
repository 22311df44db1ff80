using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using MibeRen.Models;

namespace MibeRen.Tests;

/// <summary>
/// A full client package on the stand-in file host: one zip of the given files, cut into volumes,
/// and its descriptor beside the launcher, where FullClientInstaller reads it.
/// </summary>
public static class ClientPackageSite
{
    /// <summary>
    /// The descriptor sits in the test binaries' folder, so every test in the run shares it;
    /// FullClientInstallerTests deletes it on dispose so no package carries over.
    /// </summary>
    public static string DescriptorPath => Path.Combine(AppContext.BaseDirectory, "fullclient-package.json");

    public static FullClientPackage Publish(PatchSite site, string baseUrl, int volumeSize, params (string Path, byte[] Bytes)[] files)
    {
        using var zip = new MemoryStream();
        // leaveOpen is true so the stream can still be read by ToArray; the archive has to be
        // disposed first, which writes the central directory.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (path, bytes) in files)
            {
                // NoCompression keeps each file's bytes as they are inside the zip, so a volume
                // boundary can fall in the middle of one file's data.
                using var entry = archive.CreateEntry(path, CompressionLevel.NoCompression).Open();
                entry.Write(bytes);
            }
        var whole = zip.ToArray();
        var package = new FullClientPackage { Version = "3.0.0", BaseUrl = baseUrl + "/fullclient/" };
        // An archive of about 300 KiB cut at 64 KiB gives five volumes, named .001 to .005, and
        // the last one is shorter. Files, added after the loop, hash the unzipped entries and not
        // the volumes.
        for (var offset = 0; offset < whole.Length; offset += volumeSize)
        {
            var name = $"client.zip.{package.Volumes.Count + 1:000}";
            var part = whole.AsSpan(offset, Math.Min(volumeSize, whole.Length - offset)).ToArray();
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(site.Served, "fullclient")).FullName, name), part);
            package.Volumes.Add(Entry(name, part));
        }
        package.Files.AddRange(files.Select(f => Entry(f.Path, f.Bytes)));
        File.WriteAllText(DescriptorPath, JsonSerializer.Serialize(package));
        return package;
    }

    private static PatchFile Entry(string path, byte[] bytes)
        => new() { Path = path, Size = bytes.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)) };
}
