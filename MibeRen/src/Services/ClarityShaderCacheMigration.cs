/*
 * Moves the matching shader cache files out of the cache folder into a backup folder, keeping a
 * JSON journal so that an interrupted run can resume. The first run records each file's name,
 * SHA-256 and size in pending.json. Each run then checks that every recorded file sits in exactly
 * one of the two folders, with its content unchanged, before it moves anything. Renaming the
 * journal to complete.json marks the work as done.
 */
using System.IO; using System.Security.Cryptography; using System.Text.Json; namespace MibeRen.Services;
internal static class ClarityShaderCacheMigration
{
    private const string Prefix="CGRCAion_FullscreenFX_SysAionSharpen$";
    internal static string Apply(string root)=>OptionalGraphicsMigration.Run("CLARITY_SHADER_CACHE",()=>ApplyCore(root));
    private static string ApplyCore(string root)
    {
        root=Path.GetFullPath(root); string cache=Path.Combine(root,"Shaders","Cache","CGPShaders");
        string backup=Path.Combine(root,"MoonClient","settings-backups","clarity-shader-20261023-v1");
        // The reparse-point checks run before CreateDirectory, so that nothing is created under a
        // linked path; paths that do not exist yet pass.
        RequireRegular(root);RequireRegular(cache);RequireRegular(backup);Directory.CreateDirectory(backup);
        // FileShare.None makes a concurrent run fail to open the lock while this one holds it, and
        // disposing the stream at method exit releases it.
        using var gate=new FileStream(Path.Combine(backup,"migration.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        string complete=Path.Combine(backup,"complete.json"),pending=Path.Combine(backup,"pending.json");
        if(File.Exists(complete))return "CLARITY_SHADER_CACHE_ALREADY_APPLIED";
        List<Entry> entries;
        // A leftover pending journal means an earlier run stopped partway, so its list is reused
        // instead of rescanning, since some files may already be in backup.
        if(File.Exists(pending))
        {
            if(new FileInfo(pending).Length>262144L)throw new InvalidDataException("Shader journal too large.");
            entries=JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(pending))??throw new InvalidDataException("Shader journal invalid.");
        }
        else
        {
            var paths=Directory.Exists(cache)?Directory.GetFiles(cache,Prefix+"*.cgps",SearchOption.TopDirectoryOnly):[];
            if(paths.Length>64)throw new InvalidDataException("Unexpected shader cache count.");
            entries=new();
            foreach(string p in paths){RequireRegular(p);var i=new FileInfo(p);if(i.Length>2097152L)throw new InvalidDataException("Unexpected shader cache size.");entries.Add(new(Path.GetFileName(p),Hash(p),i.Length));}
            // Flush(true) puts the journal on disk before any file moves.
            using var f=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None);
            var b=JsonSerializer.SerializeToUtf8Bytes(entries);f.Write(b);f.Flush(true);
        }
        // Journal entries are checked again whatever their source; for example, 65 entries, or two
        // names differing only in case, are rejected.
        if(entries.Count>64||entries.Select(x=>x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=entries.Count)throw new InvalidDataException("Shader cache entries invalid.");
        foreach(Entry e in entries)
        {
            if(Path.GetFileName(e.Name)!=e.Name||!e.Name.StartsWith(Prefix,StringComparison.Ordinal)||!e.Name.EndsWith(".cgps",StringComparison.OrdinalIgnoreCase)||e.Size<0||e.Size>2097152||e.Sha256.Length!=64)throw new InvalidDataException("Shader cache scope invalid.");
            string source=Path.Combine(cache,e.Name),dest=Path.Combine(backup,e.Name);RequireRegular(source);RequireRegular(dest);
            bool live=File.Exists(source),archived=File.Exists(dest);
            // If a file is present in both folders or in neither, the run cannot tell which copy
            // is current, so it stops before any move.
            if(live==archived)throw new IOException("Shader cache recovery is ambiguous; files preserved.");
            string p=live?source:dest;if(new FileInfo(p).Length!=e.Size||Hash(p)!=e.Sha256)throw new IOException("Shader cache changed during migration; files preserved.");
        }
        // Only files still in the cache are moved, because files archived on an earlier run are
        // already in backup.
        foreach(Entry e in entries){string source=Path.Combine(cache,e.Name),dest=Path.Combine(backup,e.Name);if(File.Exists(source))File.Move(source,dest,false);}
        // This rename commits the run; if it fails, the next run resumes from pending.json.
        File.Move(pending,complete,false);return "CLARITY_SHADER_CACHE_RETIRED count="+entries.Count+" backup="+backup;
    }
    /// <summary>
    /// The uppercase hex matches the stored hashes, which are compared ordinally.
    /// </summary>
    private static string Hash(string path){using var f=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(f));}
    private static void RequireRegular(string path)
    {
        string? item=Path.GetFullPath(path);
        // Walks from the full path up to the root and rejects the path if any existing part of it
        // is a reparse point.
        for(;item!=null;item=Path.GetDirectoryName(item))
            if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked shader cache paths are not permitted.");
    }
    private sealed record Entry(string Name,string Sha256,long Size);
}
