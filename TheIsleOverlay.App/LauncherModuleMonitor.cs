/*
 * Finds DLLs loaded into running game client processes that match a policy of file names or
 * SHA-256 hashes, and reports whether the scan saw everything. Scan caches one collection for 30
 * seconds. It clears acknowledgements whenever the name and hash lists change. It also hides
 * modules already passed to Acknowledge until they vanish from a fresh collection. Collect walks
 * each matching process, checks its image path and hashes every loaded DLL through the inspector.
 * It marks the result incomplete on any skipped or unhashable module, or on a process that exited
 * or restarted mid-scan.
 */
using System.Diagnostics;
using System.IO;
namespace TheIsleOverlay.App;
internal sealed record ModuleScan(bool Complete,IReadOnlyList<LoadedModuleEvidence> Modules);
/// <summary>
/// _lastScan holds a Stopwatch timestamp, and zero forces a collection on the next Scan. _policy
/// keeps the joined lists from the previous Scan, so a changed policy is detected.
/// </summary>
internal sealed class LauncherModuleMonitor:ILauncherModuleMonitor{internal const string Target="theisleclient-win64-shipping.exe";readonly Func<CancellationToken,ModuleScan> _collect;long _lastScan;readonly ExecutableIdentityInspector _inspector=new();readonly HashSet<string> _acknowledged=new(StringComparer.OrdinalIgnoreCase);ModuleScan _snapshot=new(false,[]);string _policy="";
 internal LauncherModuleMonitor(Func<CancellationToken,ModuleScan>? collect=null){_collect=collect??Collect;}
 /// <summary>
 /// An empty policy returns a complete, empty result without collecting. A failed collection, other
 /// than cancellation, is cached as an incomplete empty scan for the full 30 seconds. At most 64
 /// matches are returned.
 /// </summary>
 public ModuleScan Scan(string[] names,string[] hashes,CancellationToken cancellationToken){if(names.Length+hashes.Length==0)return new ModuleScan(true,[]);string policy=string.Join("|",names)+":"+string.Join("|",hashes);if(_policy!=policy){Reset();_policy=policy;}if(_lastScan==0||Stopwatch.GetElapsedTime(_lastScan).TotalSeconds>=30){try{_snapshot=_collect(cancellationToken);}catch(OperationCanceledException){throw;}catch{_snapshot=new(false,[]);}_lastScan=Stopwatch.GetTimestamp();HashSet<string> current=_snapshot.Modules.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);_acknowledged.RemoveWhere(key=>!current.Contains(key));}return new(_snapshot.Complete,_snapshot.Modules.Where(module=>!_acknowledged.Contains(Key(module))&&Matches(module,names,hashes)).Take(64).ToArray());}
 /// <summary>
 /// Only modules from the target executable count, matched by name or, when a hash exists, by hash,
 /// both case-insensitive.
 /// </summary>
 internal static bool Matches(LoadedModuleEvidence module,string[] names,string[] hashes)=>module.TargetProcess.Equals(Target,StringComparison.OrdinalIgnoreCase)&&(names.Contains(module.Name,StringComparer.OrdinalIgnoreCase)||(module.Sha256!=null&&hashes.Contains(module.Sha256,StringComparer.OrdinalIgnoreCase)));
 public void Acknowledge(LoadedModuleEvidence module)=>_acknowledged.Add(Key(module));
 public void Reset(){_acknowledged.Clear();_lastScan=0;}
 /// <summary>
 /// Pid plus start time ties a key to one process instance, so a restarted game reusing the pid
 /// reports its modules again.
 /// </summary>
 static string Key(LoadedModuleEvidence module)=>$"{module.TargetPid}:{module.TargetStartedAt}:{module.Path}:{module.Sha256}";
 static string Timestamp(DateTime date)=>date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",System.Globalization.CultureInfo.InvariantCulture);
 /// <summary>
 /// The start time is read before and after module enumeration. An exit or a changed start time
 /// means the process went away or its pid was reused, so that process's modules are dropped. Each
 /// process yields at most 512 modules.
 /// </summary>
 ModuleScan Collect(CancellationToken cancellationToken){bool complete=true;List<LoadedModuleEvidence> results=[];Process[] processes=Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Target));try{foreach(Process process in processes){cancellationToken.ThrowIfCancellationRequested();try{if(!string.Equals(process.ProcessName+".exe",Target,StringComparison.OrdinalIgnoreCase))continue;DateTime startedUtc=process.StartTime.ToUniversalTime();string? image=LauncherProcessMonitor.ReadProcessImagePath(process.Id);if(image is null||!string.Equals(Path.GetFileName(image),Target,StringComparison.OrdinalIgnoreCase)){complete=false;continue;}List<LoadedModuleEvidence> modules=[];foreach(ProcessModule module in process.Modules){cancellationToken.ThrowIfCancellationRequested();if(modules.Count>=512){complete=false;break;}string file=module.FileName;if(!file.EndsWith(".dll",StringComparison.OrdinalIgnoreCase))continue;if(file.Length>512||file.Any(char.IsControl)){complete=false;continue;}ExecutableIdentity identity=_inspector.Inspect(file);if(identity.Sha256 is null){complete=false;continue;}modules.Add(new(Path.GetFileName(file).ToLowerInvariant(),file,identity.Sha256,identity.Signature,identity.Signer,Target,process.Id,Timestamp(startedUtc),Timestamp(DateTime.UtcNow)));}if(process.HasExited||process.StartTime.ToUniversalTime()!=startedUtc){complete=false;continue;}results.AddRange(modules);}catch(OperationCanceledException){throw;}catch{complete=false;}}}finally{foreach(Process process in processes)process.Dispose();}return new(complete,results);}
}
