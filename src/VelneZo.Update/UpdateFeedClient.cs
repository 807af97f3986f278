/*
 * Fetches a per-channel, per-platform manifest and its detached RSA-PSS SHA-256 signature from one
 * origin, verifies the signature over the raw bytes, then checks the parsed manifest's identity,
 * paths and download entries. Payloads are content-addressed objects that DownloadVerifiedAsync
 * stores in a cache under their hash, with resume, bounded retries and a final SHA-256 check.
 * Small files can instead be extracted from pack files, and changed files can be rebuilt by
 * applying a zstd patch that uses the installed bytes as its dictionary. Manifests, signatures and
 * pack and patch indexes all go through ReadBoundedAsync, which caps their size and cancels when
 * bytes stop arriving.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZstdSharp;
using ZstdSharp.Unsafe;

namespace VelneZo.Update;

/// <summary>Verifies a signed game manifest before downloading or applying it.</summary>
public sealed class UpdateFeedClient
{
    /// <summary>
    /// 512 MiB (536,870,912 bytes). SelectPatches uses it to bound patch sources and targets, and
    /// Apply uses it to bound the output. It also keeps expectedSize well inside int range for the
    /// checked cast in Apply.
    /// </summary>
    public const long MaximumPatchedFileSize = 512L*1024*1024;
    /// <summary>
    /// With RetryDelay the waits between the eight attempts are 250, 500, 1000, 2000, 4000, 8000
    /// and 8000 ms, about 23.75 s in total. No wait follows the last attempt.
    /// </summary>
    private const int MaximumDownloadAttempts=8;
    /// <summary>
    /// Disallowing unmapped members makes any unknown JSON property fail deserialization with a
    /// JsonException. Matching is case-sensitive, so a property whose name differs only in case
    /// does not bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions=new(){PropertyNameCaseInsensitive=false,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    /// <summary>Gap between response bytes spanning every remaining request phase.</summary>
    internal static TimeSpan ControlDataStallTimeout{get;set;}=TimeSpan.FromSeconds(30);
    /// <summary>
    /// Wraps the raw network stream beneath the content decoder. BytesRead then counts bytes as
    /// they arrive on the wire, which is the same unit as Content-Length, while the caller's
    /// MemoryStream counts decoded bytes.
    /// </summary>
    private sealed class CountingStream(Stream inner):Stream
    {
        private readonly Stream _inner=inner;
        public long BytesRead{get;private set;}
        public override bool CanRead=>true;
        public override bool CanSeek=>false;
        public override bool CanWrite=>false;
        public override long Length=>throw new NotSupportedException();
        public override long Position{get=>BytesRead;set=>throw new NotSupportedException();}
        public override void Flush(){}
        public override int Read(byte[] buffer,int offset,int count)=>Count(_inner.Read(buffer,offset,count));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer,CancellationToken cancellationToken=default)=>Count(await _inner.ReadAsync(buffer,cancellationToken));
        /// <summary>
        /// The array overload is routed through the Memory overload, so every async read is counted
        /// exactly once.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken cancellationToken)=>ReadAsync(buffer.AsMemory(offset,count),cancellationToken).AsTask();
        public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();
        public override void SetLength(long value)=>throw new NotSupportedException();
        public override void Write(byte[] buffer,int offset,int count)=>throw new NotSupportedException();
        /// <summary>
        /// A zero-byte read at end of stream adds nothing, so BytesRead stays equal to the bytes
        /// actually delivered.
        /// </summary>
        private int Count(int read){BytesRead+=read;return read;}
    }
    private readonly HttpClient _http;
    private readonly Uri _origin;
    private readonly string _publicKeyPem;
    /// <summary>
    /// Every request URI is built relative to origin. The PEM key is parsed on each verification
    /// instead of once here.
    /// </summary>
    public UpdateFeedClient(HttpClient httpClient,Uri origin,string publicKeyPem){_http=httpClient;_origin=origin;_publicKeyPem=publicKeyPem;}
    public static string PatchIndexPath(UpdateManifest manifest)=>"packs/v1/"+PackedDownloads.ContentKey(manifest)+".patches.json";
    /// <summary>
    /// Same as FetchVerifiedSignedAsync, but the signature bytes are discarded.
    /// </summary>
    public async Task<UpdateManifest> FetchVerifiedAsync(string channel,string platform,CancellationToken cancellationToken=default,
        IProgress<UpdateProgress>? progress=null)
        =>(await FetchVerifiedSignedAsync(channel,platform,cancellationToken,progress)).Manifest;
    /// <summary>Fetch detached signature bytes only after the runtime has checked their cache entitlement.</summary>
    public Task<byte[]> FetchSignatureAsync(string channel,string platform,CancellationToken cancellationToken=default)
    {
        // Tokens may contain only ASCII letters, digits, '-' and '_'. Characters such as '/', '.',
        // '?' and '%' are rejected, so neither value can add path segments or a query to the URI.
        ValidateToken(channel,nameof(channel));ValidateToken(platform,nameof(platform));
        var signatureUri=new Uri(_origin,$"channels/{channel}/{platform}/manifest.json.sig");
        return ReadBoundedAsync(signatureUri,16*1024,cancellationToken);
    }
    public async Task<(UpdateManifest Manifest,byte[] Signature)> FetchVerifiedSignedAsync(string channel,string platform,
        CancellationToken cancellationToken=default,IProgress<UpdateProgress>? progress=null)
    {
        ValidateToken(channel,nameof(channel));ValidateToken(platform,nameof(platform));
        var relative=$"channels/{channel}/{platform}/manifest.json";
        var manifestUri=new Uri(_origin,relative);
        var signatureUri=new Uri(_origin,relative+".sig");
        // The manifest is capped at 16 MiB and reports progress. The signature fetched next is
        // capped at 16 KiB and reports none.
        var manifestBytes=await ReadBoundedAsync(manifestUri,16*1024*1024,cancellationToken,progress);
        var signature=await ReadBoundedAsync(signatureUri,16*1024,cancellationToken);
        using var rsa=RSA.Create();rsa.ImportFromPem(_publicKeyPem);
        // Verification runs over the exact bytes received, before any parsing. JSON is only ever
        // deserialized from bytes that carry a valid signature.
        var valid=rsa.VerifyData(manifestBytes,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pss);
        if(!valid)throw new CryptographicException("The BNL Reborn update manifest signature is invalid.");
        // Deserialize returns null for a JSON literal null, and that case becomes an
        // InvalidDataException here.
        var manifest=JsonSerializer.Deserialize<UpdateManifest>(manifestBytes,JsonOptions)
            ?? throw new InvalidDataException("The update manifest is empty.");
        // A correctly signed manifest for a different channel or platform fails here, because
        // Validate compares both fields with the requested values.
        Validate(manifest,channel,platform);
        return (manifest,signature);
    }
    /// <summary>Download a signed object and refuse to leave a changed or corrupt payload behind.</summary>
    public async Task<string> DownloadVerifiedAsync(Download download,string cacheRoot,IProgress<UpdateProgress>?progress=null,
        CancellationToken cancellationToken=default)
    {
        // The cache file is named by the declared hash, so two entries with the same hash share
        // one path. CreateDirectory also succeeds if the directory already exists.
        var destination=Path.Combine(Directory.CreateDirectory(cacheRoot).FullName,download.Sha256);
        // A cached file is trusted only after a full rehash. A file with the right size but wrong
        // content falls through to a fresh download.
        if(File.Exists(destination)&&await MatchesAsync(destination,download,cancellationToken))return destination;
        var partial=destination+".partial";
        var timer=Stopwatch.StartNew();
        Exception? failure=null;
        for(var attempt=1;attempt<=MaximumDownloadAttempts;attempt++)
        {
            InstallationSafety.RejectLinks(partial);
            // Resumes from whatever the partial file holds. For example, a 1000-byte object with
            // 400 bytes on disk sends "Range: bytes=400-".
            var resumeFrom=File.Exists(partial)?new FileInfo(partial).Length:0;
            // A partial file longer than the declared size cannot be a prefix of the object, so it
            // is discarded and the download restarts.
            if(resumeFrom>download.Size){File.Delete(partial);resumeFrom=0;}
            try
            {
                using var request=new HttpRequestMessage(HttpMethod.Get,ResolveDownloadUri(download.Url));
                if(resumeFrom>0)
                {
                    request.Headers.Range=new RangeHeaderValue(resumeFrom,null);
                    // If-Range carries the hash as a quoted entity tag. A server whose tag differs
                    // replies 200 with the full body instead of 206, which the check below
                    // handles.
                    request.Headers.IfRange=new RangeConditionHeaderValue(new EntityTagHeaderValue('"'+download.Sha256+'"'));
                }
                using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
                // When the partial file already holds all bytes, a Range starting at Size is
                // unsatisfiable, so the server answers 416. The file is then verified and moved,
                // or deleted. The continue skips the retry delay and goes straight to the next
                // attempt.
                if(response.StatusCode==HttpStatusCode.RequestedRangeNotSatisfiable&&resumeFrom==download.Size&&File.Exists(partial))
                {
                    if(await MatchesAsync(partial,download,cancellationToken)){File.Move(partial,destination,true);return destination;}
                    File.Delete(partial);continue;
                }
                // A 200 reply to a range request carries the whole object, so the partial prefix
                // is dropped and writing starts at offset zero.
                if(resumeFrom>0&&response.StatusCode==HttpStatusCode.OK){resumeFrom=0;File.Delete(partial);}
                // A failure status throws an HttpRequestException carrying StatusCode, which
                // IsRetryableDownloadFailure then classifies.
                response.EnsureSuccessStatusCode();
                // Remaining bytes. For example, Size 1000 with resumeFrom 400 expects a 600-byte
                // body.
                var expected=download.Size-resumeFrom;
                long? advertisedLength=response.Content.Headers.ContentLength;
                if(advertisedLength is not null&&advertisedLength!=expected)throw new InvalidDataException("The update server advertised an inconsistent download length.");
                // Any resumed reply that is not a 200 (and not the handled 416) must describe
                // exactly the requested byte range.
                if(resumeFrom>0)ValidatePartialResponse(response,resumeFrom,download.Size);
                await using(var network=await response.Content.ReadAsStreamAsync(cancellationToken))
                await using(var output=new FileStream(partial,resumeFrom>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None,1<<20,FileOptions.Asynchronous))
                {
                    var buffer=new byte[128*1024];
                    int read;
                    while((read=await network.ReadAsync(buffer,cancellationToken))!=0)
                    {
                        // output.Length already includes the resumed prefix, so the check bounds
                        // the whole file and not just this response.
                        if(output.Length+read>download.Size)throw new InvalidDataException("Update download exceeded its declared size.");
                        await output.WriteAsync(buffer.AsMemory(0,read),cancellationToken);
                        // The first numbers are total bytes on disk against Size. The rate counts
                        // only bytes from this attempt, but divides by time since the method
                        // started, which includes earlier attempts and their delays.
                        progress?.Report(new UpdateProgress
                        (
                            "Downloading",
                            output.Length,
                            download.Size,
                            0,
                            0,
                            Path.GetFileName(download.Url),
                            CurrentRate(timer,output.Length-resumeFrom),
                            output.Length-resumeFrom
                        ));
                    }
                    // InvalidDataException is never retryable, so a short body ends the whole
                    // download instead of triggering another attempt.
                    if(output.Length!=download.Size)throw new InvalidDataException("Update download ended before its declared size was received.");
                    await output.FlushAsync(cancellationToken);
                }
                // The hash is computed only after the write stream is disposed, so every buffered
                // byte is on disk.
                if(!await MatchesAsync(partial,download,cancellationToken))
                {
                    File.Delete(partial);
                    // A CryptographicException matches none of the retryable cases, so a hash
                    // mismatch propagates to the caller after the partial file is deleted.
                    throw new CryptographicException("Update download failed its signed SHA-256 verification.");
                }
                File.Move(partial,destination,true);return destination;
            }
            catch(Exception exception) when(IsRetryableDownloadFailure(exception,cancellationToken))
            {
                // Kept only so the final exception can carry the last retryable failure as its
                // inner exception.
                failure=exception;
            }
            // The delay observes the caller's token, so cancellation interrupts a backoff wait.
            if(attempt<MaximumDownloadAttempts)await Task.Delay(RetryDelay(attempt),cancellationToken);
        }
        // This is reached only when every attempt either failed retryably or took the 416 path
        // with a bad partial file. The message shows the first 12 hex characters of the hash.
        throw new InvalidDataException($"Update download (SHA-256 {download.Sha256[..12]}...) stopped making progress after {MaximumDownloadAttempts} attempts.",failure);
    }
    /// <summary>
    /// Example: resuming at 400 of 1000 bytes needs "Content-Range: bytes 400-999/1000", and any
    /// Content-Length must then be 600. A range that stops early, overruns the object, or lacks a
    /// total is rejected.
    /// </summary>
    private static void ValidatePartialResponse(HttpResponseMessage response,long expectedStart,long totalSize)
    {
        var range=response.Content.Headers.ContentRange;
        if(range is null||!range.Unit.Equals("bytes",StringComparison.OrdinalIgnoreCase)||range.From!=expectedStart||range.To is null
            ||range.To<range.From||range.To>=totalSize||range.Length!=totalSize)
            throw new InvalidDataException("The server returned an invalid resume range.");
        // Both ends of a Content-Range are inclusive, hence the +1.
        var length=range.To.Value-range.From.Value+1;
        if(response.Content.Headers.ContentLength is long advertised&&advertised!=length)
            throw new InvalidDataException("The resumed response length did not match its Content-Range.");
    }
    private static bool IsRetryableDownloadFailure(Exception exception,CancellationToken cancellationToken)
    {
        // Checking the caller's token first means a user cancellation is never retried. An
        // OperationCanceledException from any other source, such as HttpClient's own timeout, is
        // retried on the following line.
        if(cancellationToken.IsCancellationRequested||exception is InvalidDataException)return false;
        if(exception is IOException)return true;
        if(exception is OperationCanceledException)return true;
        // A null StatusCode means no HTTP response was received. Timeouts (408), throttling (429)
        // and every 5xx are retried. Any other 4xx fails at once.
        return exception is HttpRequestException http
            &&(http.StatusCode is null or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                ||http.StatusCode>=HttpStatusCode.InternalServerError);
    }
    /// <summary>
    /// 250 ms doubled per attempt and capped at 8 s. Attempt 1 waits 250 ms, attempt 4 waits 2000
    /// ms, and attempts 6 and 7 wait 8000 ms.
    /// </summary>
    private static TimeSpan RetryDelay(int attempt)=>TimeSpan.FromMilliseconds(Math.Min(8000,250*Math.Pow(2,attempt-1)));
    private static double CurrentRate(Stopwatch timer,long transferred)
        =>timer.Elapsed.TotalSeconds>0?transferred/timer.Elapsed.TotalSeconds:0;
    private Uri ResolveDownloadUri(string relative)
    {
        // A path beginning with "//" would be scheme-relative and could change the host, so only
        // single-slash absolute paths are accepted.
        if(!relative.StartsWith('/')||relative.StartsWith("//",StringComparison.Ordinal))
            throw new InvalidDataException("Update URLs must be same-origin absolute paths.");
        var resolved=new Uri(_origin,relative);
        // This second check compares scheme and authority after resolution, so whatever the string
        // check allows must still land on the origin.
        if(!resolved.Scheme.Equals(_origin.Scheme,StringComparison.OrdinalIgnoreCase)||!resolved.Authority.Equals(_origin.Authority,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Update URL escaped the trusted origin.");
        return resolved;
    }
    /// <summary>Fetch only small files the cache lacks; large files remain individually content-addressed.</summary>
    public async Task PrefetchSmallObjectsAsync(UpdateManifest manifest,IReadOnlyList<ManagedFile> wanted,string cache,
        IProgress<UpdateProgress>? progress=null,CancellationToken cancellationToken=default)
    {
        // 256 KiB. Zero-length files are excluded, and larger files are not handled by this
        // method.
        const long threshold=256L*1024;
        var small=wanted.Where(f=>f.Size>0&&f.Size<=threshold).DistinctBy(f=>f.Sha256.ToLowerInvariant()).ToArray();
        if(small.Length==0)return;
        // The pack index is written to packs.json in the cache, replacing any earlier copy, and is
        // parsed from there. An index that fails to load or names another content key makes the
        // method return without fetching anything.
        var packsPath=Path.Combine(Directory.CreateDirectory(cache).FullName,"packs.json");await File.WriteAllBytesAsync(packsPath,await ReadBoundedAsync(new Uri(_origin,$"packs/v1/{PackedDownloads.ContentKey(manifest)}.json"),
            16*1024*1024,cancellationToken),cancellationToken);var index=PackedDownloads.Load(packsPath);
        if(index is null||index.ContentKey!=PackedDownloads.ContentKey(manifest))return;
        // Hashes are compared case-insensitively throughout this set, so Remove and Contains work
        // whatever case the manifest or index uses.
        var missing=small.Select(f=>f.Sha256.ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach(var file in small)
        {
            var cached=Path.Combine(cache,file.Sha256);
            if(File.Exists(cached)&&await MatchesAsync(cached,file,cancellationToken))missing.Remove(file.Sha256);
        }
        if(missing.Count==0)return;
        // A pack is fetched only if it holds at least 8 missing members whose sizes sum to at
        // least a quarter of the pack. For example, a 1 MiB pack with 10 missing members totalling
        // 300 KiB qualifies, while one with 5 missing members does not. Files not covered by a
        // selected pack are not fetched here.
        var selected=index.Packs.Where(p=>p.Members.Count(m=>missing.Contains(m.Sha256))>=8
            && p.Members.Where(m=>missing.Contains(m.Sha256)).Sum(m=>m.Size)>=p.File.Size/4).ToArray();
        var downloaded=0L;var total=selected.Sum(p=>p.File.Size);
        // At most four packs download and unpack at a time.
        await Parallel.ForEachAsync(selected,new ParallelOptions{MaxDegreeOfParallelism=4,CancellationToken=cancellationToken},async(pack,token)=>
        {
            // Each pack reports cumulative bytes, so previous turns them into deltas. The shared
            // total is updated with Interlocked.Add because several pack bodies run at once.
            var previous=0L;
            var path=await DownloadVerifiedAsync(pack.File,cache,new InlineProgress<UpdateProgress>(p=>
            {
                var completed=Interlocked.Add(ref downloaded,p.CompletedBytes-previous);previous=p.CompletedBytes;
                progress?.Report(new("Downloading small-file packs",completed,total,0,0,null,0,0));
            }),token);
            InstallationSafety.RejectLinks(path);await using var source=File.OpenRead(path);
            foreach(var member in pack.Members.Where(m=>missing.Contains(m.Sha256)))
            {
                token.ThrowIfCancellationRequested();
                var final=Path.Combine(cache,member.Sha256);var temporary=final+".unpacking";
                InstallationSafety.RejectLinks(final);InstallationSafety.RejectLinks(temporary);
                try
                {
                    // The member is read at its recorded offset. The checked cast throws
                    // OverflowException if an index entry claims more than int.MaxValue bytes.
                    source.Position=member.Offset;var buffer=new byte[checked((int)member.Size)];
                    await source.ReadExactlyAsync(buffer,token);
                    // Each member is hashed before anything is written, so a pack cannot place
                    // bytes under a hash they do not match.
                    if(!Convert.ToHexString(SHA256.HashData(buffer)).Equals(member.Sha256,StringComparison.OrdinalIgnoreCase))
                        throw new CryptographicException("Packed file failed its signed game SHA-256 verification.");
                    // Writing to a temporary file and then moving it means the hash-named path
                    // only ever holds complete, verified content.
                    await File.WriteAllBytesAsync(temporary,buffer,token);File.Move(temporary,final,true);
                }
                finally
                {
                    // On any failure the temporary file is removed. After a successful move it no
                    // longer exists, so nothing is deleted.
                    if(File.Exists(temporary))File.Delete(temporary);
                }
            }
            // The stream must be closed before File.Delete can remove the pack file. The later
            // disposal by await using is harmless.
            await source.DisposeAsync();File.Delete(path);
        });
    }
    /// <summary>Rebuild changed files from their installed bytes; a patch that fails leaves its file to the whole download.</summary>
    public async Task PrefetchPatchesAsync(UpdateManifest manifest,IReadOnlyList<ManagedFile> wanted,string installRoot,string cache,
        IProgress<UpdateProgress>? progress=null,CancellationToken cancellationToken=default)
    {
        PatchIndex? index;
        // A missing index (404) or malformed JSON simply means no patching happens. Any other
        // failure propagates to the caller.
        try{index=JsonSerializer.Deserialize<PatchIndex>(await ReadBoundedAsync(new Uri(_origin,PatchIndexPath(manifest)),16*1024*1024,cancellationToken),JsonOptions);}
        catch(Exception exception) when(exception is JsonException||exception is HttpRequestException{StatusCode:HttpStatusCode.NotFound}){return;}
        var selected=SelectPatches(manifest,wanted,index);var number=0;
        foreach(var (file,hops) in selected)
        {
            number++;var final=Path.Combine(cache,file.Sha256);var temporary=final+".patching";
            // Files already cached with the correct hash need no patch.
            if(File.Exists(final)&&await MatchesAsync(final,file,cancellationToken))continue;
            var installed=InstallationSafety.ResolveManaged(installRoot,file.Path);
            // A missing installed file gets -1, which never matches, because SelectPatches rejects
            // the whole index if any FromSize is not positive.
            var size=File.Exists(installed)?new FileInfo(installed).Length:-1;
            // The size comparison is a cheap filter that skips hashing when no patch source has
            // this length.
            if(hops.All(h=>h.FromSize!=size))continue;
            var candidate=await HashFileAsync(installed,cancellationToken);
            // The first hop whose source size and hash both match the installed file is used. If
            // none match, the file is left alone.
            if(hops.FirstOrDefault(h=>h.FromSize==size&&h.FromSha256.Equals(candidate,StringComparison.OrdinalIgnoreCase)) is not {} hop)continue;
            progress?.Report(new("Downloading patches",0,hop.File.Size,number,selected.Count,file.Path,0,0));
            // Any failure here leaves this file uncached and moves on to the next one. The
            // exception is swallowed unless the caller cancelled.
            try
            {
                var patch=await DownloadVerifiedAsync(hop.File,cache,null,cancellationToken);
                var result=Apply(await File.ReadAllBytesAsync(installed,cancellationToken),await File.ReadAllBytesAsync(patch,cancellationToken),file.Size);
                File.Delete(patch);
                // The rebuilt bytes must match the signed hash from the manifest before they can
                // enter the cache.
                if(!Convert.ToHexString(SHA256.HashData(result)).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("Patched file failed its signed game SHA-256 verification.");
                InstallationSafety.RejectLinks(final);InstallationSafety.RejectLinks(temporary);
                await File.WriteAllBytesAsync(temporary,result,cancellationToken);File.Move(temporary,final,true);
            }
            catch(Exception) when(!cancellationToken.IsCancellationRequested){}
            finally{if(File.Exists(temporary))File.Delete(temporary);}
        }
    }
    /// <summary>
    /// Validation is all-or-nothing. A single bad entry makes the method return an empty list, so
    /// no patch from that index is used.
    /// </summary>
    internal static List<(ManagedFile File,ObjectPatch[] Hops)> SelectPatches(UpdateManifest manifest,IReadOnlyList<ManagedFile> wanted,PatchIndex? index)
    {
        var chosen=new List<(ManagedFile File,ObjectPatch[] Hops)>();
        // Requires schema version 1, a non-null list of at most 100,000 entries, and a content key
        // that exactly matches the manifest's.
        if(index is not {SchemaVersion:1,Patches:not null}||index.Patches.Count>100_000||
            !string.Equals(index.ContentKey,PackedDownloads.ContentKey(manifest),StringComparison.Ordinal))return chosen;
        // Maps each lowercased hash to the first managed file that has it, which is how patch
        // targets are looked up.
        var byHash=manifest.Game.Files.DistinctBy(f=>f.Sha256.ToLowerInvariant()).ToDictionary(f=>f.Sha256.ToLowerInvariant());
        var outgoing=new Dictionary<string,List<ObjectPatch>>(StringComparer.OrdinalIgnoreCase);
        foreach(var patch in index.Patches)
        {
            // Each entry needs hex hashes, a target that is a managed file, positive sizes within
            // MaximumPatchedFileSize, and a patch object strictly smaller than its target. A no-op
            // patch from a hash to itself is also rejected. For example, a 10 MiB patch for a 10
            // MiB target fails.
            if(patch?.File is null||!IsHash(patch.FromSha256)||!IsHash(patch.ToSha256)
                ||!byHash.TryGetValue(patch.ToSha256.ToLowerInvariant(),out var target)||target.Size<=0||target.Size>MaximumPatchedFileSize||patch.FromSize<=0
                ||patch.FromSize>MaximumPatchedFileSize||patch.File.Size<=0||patch.File.Size>=target.Size
                ||patch.FromSha256.Equals(patch.ToSha256,StringComparison.OrdinalIgnoreCase))return chosen;
            // Patch objects must use the same content-addressed URL form as managed files.
            try{ValidateObjectDownload(patch.File);}catch(InvalidDataException){return chosen;}
            // A patch object must never share its hash with a managed file.
            if(byHash.ContainsKey(patch.File.Sha256.ToLowerInvariant()))return chosen;
            // Several patches can share a target. Each one is a hop from a different installed
            // version, and PrefetchPatchesAsync chooses among them by the installed file's size
            // and hash.
            if(!outgoing.TryGetValue(patch.ToSha256,out var edges))outgoing[patch.ToSha256]=edges=[];
            edges.Add(patch);
        }
        // Wanted files are deduplicated by hash. Files with no incoming patch are left out of the
        // result.
        foreach(var file in wanted.DistinctBy(f=>f.Sha256.ToLowerInvariant()))
            if(outgoing.TryGetValue(file.Sha256,out var hops))chosen.Add((file,hops.ToArray()));
        return chosen;
    }
    /// <summary>
    /// Decompresses patch as a zstd frame, with old loaded as the dictionary, to produce exactly
    /// expectedSize bytes.
    /// </summary>
    public static byte[] Apply(byte[] old,byte[] patch,long expectedSize)
    {
        if(expectedSize<=0||expectedSize>MaximumPatchedFileSize)
            throw new InvalidDataException("Patched size out of range.");
        // Check the frame's declared size before decompressing into a buffer.
        if((long)Decompressor.GetDecompressedSize(patch)!=expectedSize)throw new InvalidDataException("Patch does not declare the signed file size.");
        using var decompressor=new Decompressor();
        // Raises the largest accepted window to 2^31 bytes, so frames encoded with very long
        // windows are not rejected.
        decompressor.SetParameter(ZSTD_dParameter.ZSTD_d_windowLogMax,31);
        decompressor.LoadDictionary(old);
        // Unwrap is bounded by expectedSize, so output cannot grow beyond the size the manifest
        // signs for.
        var result=decompressor.Unwrap(patch,checked((int)expectedSize)).ToArray();
        // This rechecks the length of what was actually produced, separately from the size
        // declared in the frame header.
        if(result.Length!=expectedSize)throw new InvalidDataException("Patched size differs from the signed file.");
        return result;
    }
    /// <summary>
    /// Exactly 64 ASCII hex digits in either case.
    /// </summary>
    private static bool IsHash(string value)=>value is not null&&value.Length==64&&value.All(char.IsAsciiHexDigit);
    /// <summary>Hash a skip candidate without retaining its full size in managed memory.</summary>
    private static async Task<string> HashFileAsync(string path,CancellationToken cancellationToken)
    {
        // Streams through a 1 MiB buffer, so memory use stays flat whatever the file size.
        await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1<<20,FileOptions.SequentialScan|FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream,cancellationToken));
    }
    /// <summary>Reject an origin response once it grows beyond its known control-file limit.</summary>
    private async Task<byte[]> ReadBoundedAsync(Uri uri,int maximumBytes,CancellationToken cancellationToken,
        IProgress<UpdateProgress>? progress=null)
    {
        // HttpClient.Timeout intentionally stops applying once headers arrive. Keep a trailing watchdog
        // across the whole body transfer and decompression, without assigning one absolute deadline to a
        // large control file served on a valid but slow connection.
        using var stallTimeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This first deadline covers connecting and waiting for headers, and it is reset again
        // once the body starts.
        stallTimeout.CancelAfter(ControlDataStallTimeout);
        try
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,uri);
            // Asks for Brotli or gzip. Decode accepts exactly one of these, or no encoding at all.
            request.Headers.AcceptEncoding.Add(new("br"));request.Headers.AcceptEncoding.Add(new("gzip"));
            using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,stallTimeout.Token);
            response.EnsureSuccessStatusCode();
            long? transferSize=response.Content.Headers.ContentLength;
            // This is an early reject based on Content-Length. A missing length compares false,
            // and the decoded-size check in the loop still applies.
            if(transferSize>maximumBytes)throw new InvalidDataException("Update control data exceeded its size limit.");
            await using var network=await response.Content.ReadAsStreamAsync(stallTimeout.Token);
            var counted=new CountingStream(network);
            // Decoding sits above the counting stream, so progress reflects wire bytes while the
            // limit applies to decoded bytes.
            await using var stream=Decode(counted,response.Content.Headers.ContentEncoding);
            using var destination=new MemoryStream();
            var buffer=new byte[16*1024];var started=Stopwatch.StartNew();int read;
            stallTimeout.CancelAfter(ControlDataStallTimeout);
            while((read=await stream.ReadAsync(buffer,stallTimeout.Token))!=0)
            {
                // The watchdog is rearmed after each chunk. With the default 30 s, a body that
                // yields a chunk every 20 s keeps going, while a 31 s gap cancels it.
                stallTimeout.CancelAfter(ControlDataStallTimeout);
                // The cap applies to decoded output, so a small compressed body cannot expand past
                // maximumBytes.
                if(destination.Length+read>maximumBytes)throw new InvalidDataException("Update control data exceeded its size limit.");
                destination.Write(buffer,0,read);
                // Progress is reported only when the server sent a positive Content-Length. The
                // completed count is clamped because it is measured in the same wire bytes.
                if(progress is not null&&transferSize>0)
                {
                    // Flooring the elapsed time at 1 ms avoids dividing by zero on the first
                    // chunk.
                    var seconds=Math.Max(started.Elapsed.TotalSeconds,0.001);
                    progress.Report(new("Checking for updates",Math.Min(counted.BytesRead,transferSize.Value),
                        transferSize.Value,0,0,null,counted.BytesRead/seconds,0));
                }
            }
            return destination.ToArray();
        }
        catch(OperationCanceledException exception) when(!cancellationToken.IsCancellationRequested)
        {
            // Any cancellation that did not come from the caller's token is reported as the server
            // being unavailable. This includes the watchdog firing. The caller's own cancellation
            // still propagates unchanged.
            throw new UpdateCheckUnavailableException($"the update server stopped responding for {ControlDataStallTimeout.TotalSeconds:0} seconds",exception);
        }
    }
    /// <summary>Consistently wrap HTTP bodies returned by origins, CDNs, or proxies.</summary>
    private static Stream Decode(Stream source,ICollection<string> encodings)
    {
        // Only a single gzip or br layer is decoded. Stacked or other encodings are rejected.
        if(encodings.Count==0)return source;
        if(encodings.Count==1&&encodings.Contains("gzip",StringComparer.OrdinalIgnoreCase))
            return new GZipStream(source,CompressionMode.Decompress);
        if(encodings.Count==1&&encodings.Contains("br",StringComparer.OrdinalIgnoreCase))
            return new BrotliStream(source,CompressionMode.Decompress);
        throw new InvalidDataException($"Update control data used an unsupported encoding: {string.Join(", ",encodings)}");
    }
    /// <summary>Check resume bytes before every launch or attempt; size alone cannot detect corruption.</summary>
    internal static async Task<bool> MatchesAsync(string path,Download download,CancellationToken cancellationToken)
    {
        // FileInfo.Length throws for a missing file, so every call here comes after an existence
        // check or a write of that file. A wrong length returns false before any hashing.
        if(new FileInfo(path).Length!=download.Size)return false;
        await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1<<20,FileOptions.SequentialScan|FileOptions.Asynchronous);
        var actual=Convert.ToHexString(await SHA256.HashDataAsync(stream,cancellationToken));
        return actual.Equals(download.Sha256,StringComparison.OrdinalIgnoreCase);
    }
    private static void Validate(UpdateManifest manifest,string channel,string platform)
    {
        // The manifest must carry schema 1, a fixed product string, the requested channel and
        // platform, non-blank identifiers, non-null collections, and at most 100,000 files.
        if(manifest.SchemaVersion!=1
            ||manifest.Product!="BNL Reborn"
            ||manifest.Channel!=channel
            ||manifest.Platform!=platform
            ||string.IsNullOrWhiteSpace(manifest.ReleaseId)
            ||string.IsNullOrWhiteSpace(manifest.Version)
            ||manifest.Game==null
            ||manifest.Game.Files==null
            ||manifest.Game.Remove==null
            ||manifest.Installer==null
            ||manifest.Game.Files.Count>100000)
            throw new InvalidDataException("Update manifest identity is invalid.");
        // Duplicate detection follows the file system's case rules, so "Game/a" and "Game/A"
        // collide on Windows but not elsewhere.
        var paths=new HashSet<string>(OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal);
        foreach(var file in manifest.Game.Files)
        {
            ValidateManagedPath(file.Path);ValidateObjectDownload(file);
            if(!paths.Add(file.Path))throw new InvalidDataException("Update manifest contains a duplicate managed path.");
        }
        // A signed release id can select only a plain identity directory, never an arbitrary child.
        if(manifest.ReleaseId.Length>200||manifest.ReleaseId.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'_'or'.')))
            throw new InvalidDataException("Invalid release identity path.");
        // Removal paths must pass the same path rules as files, but duplicates among them are not
        // checked.
        foreach(var remove in manifest.Game.Remove)ValidateManagedPath(remove);
        // The launcher, when present, must also use a content-addressed URL.
        if(manifest.Launcher is not null)ValidateObjectDownload(manifest.Launcher.File);
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var installer in manifest.Installer)
        {
            // Installers get only the basic check, so their URL can be any same-origin absolute
            // path rather than an object path.
            ValidateInstallerName(installer.Name);ValidateDownload(installer);
            if(!names.Add(installer.Name))throw new InvalidDataException("Update manifest contains a duplicate installer filename.");
        }
    }
    /// <summary>Only rooted BNL managed files carried by a signed manifest may be cached or replaced.</summary>
    public static void ValidateManagedPath(string path)
    {
        // Paths must start with "Game/", use '/' separators, and contain no empty, "." or ".."
        // segments. Segments may not end in '.' or space, or contain control or reserved
        // characters. For example, "Game/data/a.pak" passes, while "Game/../x", "Game/a./b" and
        // the bare "Game/" are rejected.
        if(string.IsNullOrWhiteSpace(path)||!path.StartsWith("Game/",StringComparison.Ordinal)||path.Contains('\\')||Path.IsPathRooted(path)
            ||path.Split('/').Any(segment=>string.IsNullOrWhiteSpace(segment)||segment is("."or"..")||segment.EndsWith('.')
                ||segment.EndsWith(' ')||segment.Any(c=>c<' '||":*?\"<>|".Contains(c))))
            throw new InvalidDataException("Unsafe managed update path: "+path);
    }
    /// <summary>Installer files stay below the rooted managed install directory; never treat a path as a filename.</summary>
    internal static void ValidateInstallerName(string name)
    {
        // Allows at most 200 ASCII letters, digits, '.', '_' or '-'. The GetFileName comparison
        // rejects anything with a directory part. For example, "setup-2.exe" passes and
        // "bin/setup.exe" fails.
        if(string.IsNullOrWhiteSpace(name)||name.Length>200
            ||name!=Path.GetFileName(name)
            ||name.Any(character=>!char.IsAsciiLetterOrDigit(character)
                &&character is not('.'or'_'or'-')))
            throw new InvalidDataException("Unsafe installer filename: "+name);
    }
    private static void ValidateDownload(Download download)
    {
        // Size zero is allowed here. The hash must be 64 hex digits in either case, and the URL
        // must be a single-slash absolute path.
        if(download.Size<0||download.Sha256.Length!=64||!download.Sha256.All(Uri.IsHexDigit)||!download.Url.StartsWith('/')||download.Url.StartsWith("//",StringComparison.Ordinal))
            throw new InvalidDataException("Update download metadata is invalid.");
    }
    /// <summary>Managed game updates are immutable objects; a signed URL cannot retarget them.</summary>
    private static void ValidateObjectDownload(Download download)
    {
        ValidateDownload(download);var hash=download.Sha256.ToLowerInvariant();
        // The URL must match the lowercased hash exactly. For a hash starting "ab12", that is
        // "/objects/sha256/ab/ab12…", so an uppercase or mismatched URL is rejected.
        if(!download.Url.Equals($"/objects/sha256/{hash[..2]}/{hash}",StringComparison.Ordinal))
            throw new InvalidDataException("Managed updates must use their immutable content-addressed URL.");
    }
    private static void ValidateToken(string value,string name)
    {
        // This is the same character rule that keeps channel and platform to a single path segment
        // in the manifest URIs.
        if(string.IsNullOrWhiteSpace(value)||value.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'_')))
            throw new ArgumentException("Invalid update feed token.",name);
    }
}
