/*
 * Checks and installs signed release packages shipped as zip archives. Verify checks an RSA-PSS
 * signature over the archive's manifest, then checks every payload entry's path, size and SHA-256
 * against that manifest, and can write the payload into a new staging folder. Apply takes that
 * staged result, backs up the files it manages into a sibling rollback folder and copies the new
 * files in through hashed temporary files. If any step fails, Apply calls Rollback, which restores
 * the backup using the recorded rollback.json. Verify must stage the package before Apply can run.
 */
namespace DS4Windows;

using System; using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;

internal static class NexusReleaseTools
{
    internal const string Product = "DS4Windows Nexus";
    const long MaximumBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Returns uppercase hex, so callers compare it with manifest hashes ignoring case.
    /// </summary>
    internal static string Hash(string path){using FileStream stream=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(stream));}
    /// <summary>
    /// Rejects paths that are not plain forward-slash relative paths or that Windows could not
    /// store as written: empty or dot-only segments, a trailing dot or space, control or reserved
    /// characters, and device names.
    /// </summary>
    internal static void SafePath(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.StartsWith('/') || relative.Length > 220) throw new InvalidDataException("Invalid package path.");
        foreach (string part in relative.Split('/'))
        {
            // Only the text before the first dot is tested, so "nul.txt" yields "NUL" and
            // "com1.log" matches COM1, while "console" passes.
            var stem=part.Split('.')[0].ToUpperInvariant();
            if (part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.Any(c=>c<' '||"<>:\"|?*".Contains(c)) || stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" || Regex.IsMatch(stem,"^(COM|LPT)[1-9]$")) throw new InvalidDataException("Invalid Windows package path.");
        }
    }
    /// <summary>
    /// Maps a validated package path to a full path under root, refusing results that leave the
    /// root or would write through a file or folder link.
    /// </summary>
    static string Under(string root,string relative)
    {
        SafePath(relative);string output=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "C:\AppsOld" from passing as being under
        // "C:\Apps".
        string boundary=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if(!output.StartsWith(boundary,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Path escapes the install folder.");
        DirectoryInfo? directory=new FileInfo(output).Directory;
        // The link test runs before the boundary test, so every existing folder from the target's
        // folder up to the root is checked, and so is the root's parent.
        while(directory is not null){if(directory.Exists&&(directory.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Update cannot write through directory links.");if((directory.FullName+Path.DirectorySeparatorChar).StartsWith(boundary,StringComparison.OrdinalIgnoreCase))directory=directory.Parent;else break;}
        if(File.Exists(output)&&(File.GetAttributes(output)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Update cannot replace file links.");
        return output;
    }
    /// <summary>
    /// The cap is checked against both the declared length and the bytes actually read, so an entry
    /// whose header understates its size still stops at maximum.
    /// </summary>
    static byte[] ReadLimited(ZipArchiveEntry entry,int maximum){if(entry.Length>maximum)throw new InvalidDataException("Package metadata exceeds limits.");using Stream input=entry.Open();using MemoryStream output=new();var buffer=new byte[8192];int read;while((read=input.Read(buffer))>0){if(output.Length+read>maximum)throw new InvalidDataException("Package metadata exceeds limits.");output.Write(buffer,0,read);}return output.ToArray();}

    /// <summary>
    /// Returns the parsed manifest with the stage path, which is null when the call only verifies.
    /// </summary>
    internal static NexusVerifiedRelease Verify(string archive,string publicKey,string? stage=null)
    {
        if(string.IsNullOrWhiteSpace(publicKey)) throw new InvalidOperationException("Publisher signing identity is not configured. Verified updates are unavailable in this beta.");
        // Set only after this call creates the stage, so the catch never deletes a folder that
        // already existed.
        bool created=false;
        try{
            using FileStream file=new(archive,FileMode.Open,FileAccess.Read,FileShare.Read);using ZipArchive zip=new(file,ZipArchiveMode.Read);
            // 5002 is the 5000-file manifest limit plus the manifest and signature entries.
            if(zip.Entries.Count>5002)throw new InvalidDataException("Too many package files.");
            var entries=new Dictionary<string,ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            // Names are compared ignoring case, so entries differing only in letter case count as
            // duplicates.
            foreach(var e in zip.Entries) if(!entries.TryAdd(e.FullName,e))throw new InvalidDataException("Duplicate package entry.");
            if(!entries.TryGetValue("nexus-manifest.json",out var manifestEntry)||!entries.TryGetValue("nexus-manifest.sig",out var signature))throw new InvalidDataException("Signed Nexus package metadata is missing.");
            byte[] manifestBytes=ReadLimited(manifestEntry,4194304),signatureBytes=ReadLimited(signature,8192);
            using RSA rsa=RSA.Create();rsa.ImportFromPem(publicKey.AsSpan());
            // The signature covers the exact bytes deserialized next, so no unsigned content is
            // parsed as the manifest. Keys under 2048 bits are refused even when the signature
            // matches.
            if(rsa.KeySize<2048||!rsa.VerifyData(manifestBytes,signatureBytes,HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new CryptographicException("The package publisher signature is invalid.");
            NexusReleaseManifest manifest=JsonSerializer.Deserialize<NexusReleaseManifest>(manifestBytes)??throw new InvalidDataException("Invalid manifest.");
            if(manifest.Product!=Product||!Regex.IsMatch(manifest.Version??"","^\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}(?:-(?:preview|beta)\\.\\d{1,4})?$")||manifest.Files is null||manifest.Files.Length<2||manifest.Files.Length>5000)throw new InvalidDataException("Package is not a supported Nexus release.");
            var files=new Dictionary<string,NexusReleaseFile>(StringComparer.OrdinalIgnoreCase);long total=0;
            // Sizes are added before the checks, so the 1 GiB cap holds for the running sum. Each
            // path also needs a payload/ entry whose header length equals its declared size.
            foreach(var f in manifest.Files){SafePath(f.Path);total+=f.Size;if(f.Size<0||total>MaximumBytes||!Regex.IsMatch(f.Sha256??"","^[A-Fa-f0-9]{64}$")||!files.TryAdd(f.Path,f))throw new InvalidDataException("Invalid file manifest.");if(!entries.TryGetValue("payload/"+f.Path,out var entry)||entry.Length!=f.Size)throw new InvalidDataException("Package payload does not match its manifest.");}
            // Each manifest file has its own payload entry, so equal counts mean the archive holds
            // nothing else. For example, three files require exactly five entries.
            if(!files.ContainsKey("DS4Windows.exe")||!files.ContainsKey("DS4Windows.dll")||!files.ContainsKey("DS4Windows.release")||entries.Count!=files.Count+2)throw new InvalidDataException("Unexpected or missing package files.");
            // For version 1.2.3-beta.4 the trimmed release file must read "Nexus 1.2.3-beta.4".
            // Apply later uses the "Nexus " prefix to recognize installed folders.
            if(Encoding.UTF8.GetString(ReadLimited(entries["payload/DS4Windows.release"],4096)).Trim()!="Nexus "+manifest.Version)throw new InvalidDataException("Release identity does not match the signed manifest.");
            if(stage is not null){if(Directory.Exists(stage))throw new IOException("Choose a new staging folder.");Directory.CreateDirectory(stage);created=true;}
            // Each payload streams once through SHA-256, going to Stream.Null when nothing is
            // staged. Reading stops once the byte count passes the declared size, and CreateNew
            // refuses to overwrite an existing staged file.
            foreach(var f in manifest.Files){using Stream input=entries["payload/"+f.Path].Open();using IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);string? destination=stage is null?null:Under(stage,f.Path);if(destination is not null)Directory.CreateDirectory(Path.GetDirectoryName(destination)!);using Stream output=destination is null?Stream.Null:new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);var buffer=new byte[65536];long written=0;int read;while((read=input.Read(buffer))>0){written+=read;if(written>f.Size)throw new InvalidDataException("Payload exceeds declared length.");hash.AppendData(buffer,0,read);output.Write(buffer,0,read);}if(written!=f.Size||!string.Equals(Convert.ToHexString(hash.GetHashAndReset()),f.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Payload checksum mismatch: "+f.Path);}
            return new NexusVerifiedRelease(manifest,stage);
        }catch{if(created&&Directory.Exists(stage))Directory.Delete(stage,true);throw;}
    }
    /// <summary>
    /// Compares the numeric core, then the stage (preview, beta, final), then the stage number. For
    /// example, 1.2.0 beats 1.2.0-beta.3 because its stage is 2 against 1, and equal versions give
    /// false.
    /// </summary>
    internal static bool IsNewer(string incoming,string current){var a=ParseVersionParts(incoming);var b=ParseVersionParts(current);int value=a.core.CompareTo(b.core);return value!=0?value>0:a.stage!=b.stage?a.stage>b.stage:a.number>b.number;}
    /// <summary>
    /// The temporary copy sits beside the destination and is hash-checked before the move, so the
    /// target is only ever replaced by a full verified file. The finally block removes any leftover
    /// temporary file.
    /// </summary>
    static void AtomicCopy(string source,string destination,string expected)
    {Directory.CreateDirectory(Path.GetDirectoryName(destination)!);string temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.Copy(source,temporary,false);if(!string.Equals(Hash(temporary),expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("File changed during update.");File.Move(temporary,destination,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
    /// <summary>
    /// Returns the backup folder. beforeWrite receives the number of files already written (0, 1,
    /// 2, ...) before each copy.
    /// </summary>
    internal static string Apply(NexusVerifiedRelease package,string installRoot,Action<int>? beforeWrite=null)
    {
        if(package.Stage is null)throw new ArgumentException("Verify and stage the package first.");installRoot=Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar);
        // A drive root such as "C:" is refused here, and it would also have no parent folder for
        // Nexus-Rollback.
        if(installRoot.Length<10||installRoot==Path.GetPathRoot(installRoot))throw new InvalidDataException("Choose a dedicated Nexus install folder.");
        Directory.CreateDirectory(installRoot);var managed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);string marker=Path.Combine(installRoot,".ds4windows-managed-files.txt");
        // A non-empty folder must hold a Nexus release file and the managed list, and only listed
        // paths may later be overwritten or deleted. An empty folder counts as a fresh install
        // with nothing managed.
        if(Directory.EnumerateFileSystemEntries(installRoot).Any()){string release=Path.Combine(installRoot,"DS4Windows.release");if(!File.Exists(release)||!File.ReadAllText(release).TrimStart().StartsWith("Nexus ",StringComparison.Ordinal)||!File.Exists(marker))throw new InvalidDataException("This folder is not a managed Nexus installation.");foreach(string p in File.ReadAllLines(marker).Where(s=>!string.IsNullOrWhiteSpace(s))){SafePath(p);managed.Add(p);}managed.Add(".ds4windows-managed-files.txt");}
        var incoming=package.Manifest.Files.Select(f=>f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);incoming.Add(".ds4windows-managed-files.txt");
        // All checks finish before any write. Staged files are rehashed in case they changed after
        // Verify, and an existing unlisted file stops the update.
        foreach(var f in package.Manifest.Files){if(!string.Equals(Hash(Under(package.Stage,f.Path)),f.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Staged payload was changed.");if(File.Exists(Under(installRoot,f.Path))&&!managed.Contains(f.Path))throw new IOException("An unmanaged file would be replaced: "+f.Path);}
        // The UTC time plus a GUID keeps repeated updates from sharing a backup folder.
        string backup=Path.Combine(Path.GetDirectoryName(installRoot)!,"Nexus-Rollback",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(backup);
        // Listed files that no longer exist are skipped. The size and hash are taken from the copy
        // so that Rollback can detect a damaged backup.
        var original=new List<NexusReleaseFile>();foreach(string p in managed){string source=Under(installRoot,p);if(File.Exists(source)){string copy=Under(backup,"files/"+p);Directory.CreateDirectory(Path.GetDirectoryName(copy)!);File.Copy(source,copy,false);original.Add(new(p,new FileInfo(copy).Length,Hash(copy)));}}
        var state=new NexusRollbackState(installRoot,"Prepared",incoming.ToArray(),original.ToArray());void Record(string value)=>WriteState(Path.Combine(backup,"rollback.json"),state with{State=value});Record("Prepared");
        // New files are copied in first, then managed files the release dropped are deleted, and
        // the managed list is rewritten last. Any failure restores the backup before the exception
        // is rethrown.
        try{Record("Applying");int written=0;foreach(var f in package.Manifest.Files){beforeWrite?.Invoke(written++);AtomicCopy(Under(package.Stage,f.Path),Under(installRoot,f.Path),f.Sha256);}foreach(string p in managed.Except(incoming,StringComparer.OrdinalIgnoreCase))File.Delete(Under(installRoot,p));File.WriteAllLines(marker,incoming.OrderBy(s=>s,StringComparer.OrdinalIgnoreCase));Record("Complete");return backup;}catch{Rollback(installRoot,backup);throw;}
    }
    /// <summary>
    /// The state is flushed to disk in a temporary file before it replaces the target, so
    /// rollback.json always holds one complete state.
    /// </summary>
    static void WriteState(string path,NexusRollbackState state){string temp=path+".tmp";try{using(FileStream f=new(temp,FileMode.Create,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(f,state);f.Flush(true);}File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
    internal static void Rollback(string installRoot,string backup)
    {
        var state=JsonSerializer.Deserialize<NexusRollbackState>(File.ReadAllText(Path.Combine(backup,"rollback.json")))??throw new InvalidDataException("Rollback metadata is missing.");
        // Both sides are full paths without a trailing separator, matching how Apply stored the
        // install root.
        if(!string.Equals(Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar),state.InstallRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Rollback belongs to another install folder.");
        // Every backup copy is rehashed first, so a damaged backup leaves the install untouched.
        foreach(var f in state.OriginalFiles)if(!string.Equals(Hash(Under(backup,"files/"+f.Path)),f.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Rollback backup is damaged; no files changed.");
        // Resolving each new path runs the path and link checks before any file is restored.
        foreach(string p in state.NewFiles)Under(installRoot,p);
        foreach(var f in state.OriginalFiles)AtomicCopy(Under(backup,"files/"+f.Path),Under(installRoot,f.Path),f.Sha256);
        // Folders that deleting an added file leaves empty are removed up to the install root, so
        // a rolled-back fresh install leaves an empty folder that Apply accepts again.
        var original=state.OriginalFiles.Select(x=>x.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);foreach(string p in state.NewFiles.Where(n=>!original.Contains(n))){string path=Under(installRoot,p);File.Delete(path);for(var d=new FileInfo(path).Directory;d is not null&&d.FullName.Length>state.InstallRoot.Length&&d.Exists&&!d.EnumerateFileSystemInfos().Any();d=d.Parent)d.Delete();}WriteState(Path.Combine(backup,"rollback.json"),state with{State="RolledBack"});
    }
    /// <summary>
    /// For example, 2.1.0-preview.7 gives core 2.1.0, stage 0 and number 7, while a final 2.1.0
    /// gives stage 2 and number 0.
    /// </summary>
    internal static (Version core,int stage,int number) ParseVersionParts(string value)
    {var match=Regex.Match(value,"^(\\d{1,3}\\.\\d{1,3}\\.\\d{1,3})(?:-(preview|beta)\\.(\\d{1,4}))?$");if(!match.Success)throw new FormatException("Unsupported Nexus version.");return(Version.Parse(match.Groups[1].Value),match.Groups[2].Value switch{"preview"=>0,"beta"=>1,_=>2},match.Groups[3].Success?int.Parse(match.Groups[3].Value):0);}
}
