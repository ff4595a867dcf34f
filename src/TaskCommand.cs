/*
 * Runs a command inside a new Windows AppContainer, reading a JSON request from standard input and
 * returning the child's exit code, or 126 when isolation setup fails. Main also serves four side
 * modes: printing a file under a root as Base64, a canary probe, a sweep of stale lease files, and
 * a one-time grant of read access for runtime roots to a capability SID. A normal run first checks
 * the working and read roots for reparse points, and for hard links in the working tree. It then
 * writes a lease file, creates the profile, grants the container SID access to each root, and
 * starts the child suspended with capability, handle-list and environment settings. It assigns the
 * child to a job before resuming it. The roots recorded in the lease are what RemoveProfile uses
 * to undo the grants, either in Main's finally block or later from Sweep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// All members are static, and the scanned counter is the only state shared between calls.
/// </summary>
class TaskCommand
{
  /// <summary>
  /// Native layout for the container capabilities passed to CreateProcess: the container SID, a
  /// pointer to an array of SID-and-attribute entries, their count, and a reserved field.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct CAPS { public IntPtr sid; public IntPtr capabilities; public uint count; public uint reserved; }
  /// <summary>
  /// Mirrors the native by-handle file information record; only the link count is read here.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct FILEINFO { public uint attributes; public System.Runtime.InteropServices.ComTypes.FILETIME created; public System.Runtime.InteropServices.ComTypes.FILETIME accessed; public System.Runtime.InteropServices.ComTypes.FILETIME written; public uint volume; public uint sizeHigh; public uint sizeLow; public uint links; public uint indexHigh; public uint indexLow; }
  [StructLayout(LayoutKind.Sequential)] struct IO { public ulong read, write, other, readBytes, writeBytes, otherBytes; }
  [StructLayout(LayoutKind.Sequential)] struct BASIC { public long processTime, jobTime; public uint flags; public UIntPtr min, max; public uint count; public UIntPtr affinity; public uint priority, scheduling; }
  /// <summary>
  /// Passed by reference with Marshal.SizeOf as its length, so field order and widths must match
  /// the native extended limit record exactly.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct LIMIT { public BASIC basic; public IO io; public UIntPtr processMemory, jobMemory, peakProcess, peakJob; }
  [StructLayout(LayoutKind.Sequential)] struct PROCESS { public IntPtr process, thread; public uint pid, tid; }
  [StructLayout(LayoutKind.Sequential)] struct SIDATTRIBUTE { public IntPtr sid; public uint attributes; }
  /// <summary>
  /// Startup record with Unicode strings; cb is set to the size of the enclosing STARTEX so the
  /// attribute list pointer that follows is read too.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct START {
    public int cb; public string reserved, desktop, title; public uint x,y,xs,ys,xc,yc,fill,flags; public short show,rs; public IntPtr r2,input,output,error;
  }
  [StructLayout(LayoutKind.Sequential)] struct STARTEX { public START start; public IntPtr attributes; }
  /// <summary>
  /// Returns two LocalAlloc'd arrays of SID pointers; Main's finally frees every SID and then each
  /// array with LocalFree.
  /// </summary>
  [DllImport("KernelBase.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool DeriveCapabilitySidsFromName(string name, out IntPtr groups, out uint groupCount, out IntPtr capabilities, out uint capabilityCount);
  [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);
  [DllImport("userenv.dll", CharSet=CharSet.Unicode)] static extern int CreateAppContainerProfile(string name, string display, string description, IntPtr caps, uint count, out IntPtr sid);
  [DllImport("userenv.dll", CharSet=CharSet.Unicode)] static extern int DeleteAppContainerProfile(string name);
  [DllImport("userenv.dll", CharSet=CharSet.Unicode)] static extern int DeriveAppContainerSidFromAppContainerName(string name, out IntPtr sid);
  [DllImport("advapi32.dll")] static extern IntPtr FreeSid(IntPtr sid);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr key, IntPtr value, IntPtr size, IntPtr old, IntPtr result);
  [DllImport("kernel32.dll")]  static extern void DeleteProcThreadAttributeList(IntPtr list);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool CreateProcess(string exe,StringBuilder cmd,IntPtr pa,IntPtr ta,bool inherit,uint flags,IntPtr env,string cwd,ref STARTEX si,out PROCESS pi);
  [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(IntPtr process,uint timeout);
  [DllImport("kernel32.dll")] static extern uint ResumeThread(IntPtr thread);
  [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(IntPtr process,out uint code);
  [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attrs,string name);
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetInformationJobObject(IntPtr job,int kind,ref LIMIT limit,int length);
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
  [DllImport("kernel32.dll")] static extern bool TerminateProcess(IntPtr process,uint code);
  [DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(int kind);
  [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool DuplicateHandle(IntPtr source, IntPtr handle, IntPtr target, out IntPtr duplicate, uint access, bool inherit, uint flags);
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr attrs, uint creation, uint flags, IntPtr template);
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern uint GetFinalPathNameByHandle(IntPtr handle, StringBuilder path, uint length, uint flags);
  [DllImport("kernel32.dll")] static extern uint GetFileType(IntPtr handle);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetFileInformationByHandle(IntPtr handle,out FILEINFO info);
  /// <summary>
  /// Counts entries visited by one NoLinks walk; only a call with depth 0 resets it.
  /// </summary>
  static int scanned = 0;
  /// <summary>
  /// Throws unless the handle's link count is exactly 1; a failed query throws through Check
  /// instead.
  /// </summary>
  static void SingleLink(IntPtr handle) {
    FILEINFO i;
    Check(GetFileInformationByHandle(handle, out i));
    if (i.links != 1) throw new Exception("Hard-linked task files are not allowed");
  }
  /// <summary>
  /// Turns a false result into a Win32Exception carrying the last error recorded by the imports
  /// declared with SetLastError.
  /// </summary>
  static void Check(bool ok) { if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }
  /// <summary>
  /// Builds one command-line argument. Backslashes are only counted until the next character shows
  /// how to emit them: before a quote they are doubled plus one escape, before other characters
  /// they are kept, and at the end they are doubled before the closing quote. For example, C:\dir\
  /// becomes "C:\dir\\", and an empty string becomes "" so the argument is not dropped.
  /// </summary>
  static string Quote(string s) {
    StringBuilder r = new StringBuilder("\""); int slashes=0;
    foreach(char c in s) {
      if(c=='\\') slashes++;
      else { if(c=='"') r.Append('\\', slashes*2+1); else r.Append('\\', slashes); r.Append(c); slashes=0; }
    }
    return r.Append('\\', slashes*2).Append('"').ToString();
  }
  /// <summary>
  /// Returns an extended-length form for enumeration: C:\a becomes \\?\C:\a, \\srv\share\a becomes
  /// \\?\UNC\srv\share\a, and already-prefixed paths pass unchanged.
  /// </summary>
  static string InventoryPath(string p) {
    if (p.StartsWith(@"\\?\")) return p;
    string full = Path.GetFullPath(p);
    return full.StartsWith(@"\\") ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full;
  }
  /// <summary>
  /// Walks from the full path up to the root, where GetDirectoryName returns null and ends the
  /// loop, and throws if any existing component is a reparse point; missing components are skipped.
  /// </summary>
  static void NoLinkedParents(string p) {
    for(string d=Path.GetFullPath(p); !String.IsNullOrEmpty(d); d=Path.GetDirectoryName(d))
      if((File.Exists(d)||Directory.Exists(d))&&(File.GetAttributes(d)&FileAttributes.ReparsePoint)!=0) throw new Exception("Linked sandbox ancestor is not allowed");
  }
  /// <summary>
  /// Depth-first check of a whole tree, limited to 64 levels and 100000 entries per walk. Every
  /// entry is rejected if it is a reparse point, and it is checked before Directory.Exists so a
  /// linked directory is never descended. When rejectHardLinks is set, each file is also opened and
  /// must have a single link.
  /// </summary>
  static void NoLinks(string p,int depth=0,bool rejectHardLinks=false) {
    if(depth==0) scanned=0;
    if(depth>64 || ++scanned>100000) throw new Exception("Sandbox path inventory exceeds its depth/file budget");
    string ap=InventoryPath(p);
    if((File.GetAttributes(ap)&FileAttributes.ReparsePoint)!=0) throw new Exception("Linked sandbox paths are not allowed");
    if(Directory.Exists(ap)) foreach(string c in Directory.EnumerateFileSystemEntries(ap)) NoLinks(c,depth+1,rejectHardLinks);
    else if (rejectHardLinks) {
      // Uses attribute-only access and the open-reparse-point flag, with the same values ReadImage
      // names, so the link count is read without opening file data or following a link.
      IntPtr handle=CreateFile(ap,0x80,7,IntPtr.Zero,3,0x00200000,IntPtr.Zero);
      Check(handle!=new IntPtr(-1)); try { SingleLink(handle); } finally { CloseHandle(handle); }
    }
  }
  /// <summary>
  /// Adds or removes one allow rule for sid. Directory rules inherit to files and subfolders, but
  /// file rules do not. RemoveAccessRuleSpecific only removes a rule with the same rights and
  /// flags, so removal must pass the same write flag used to grant, which is why roots are stored
  /// with their write flag.
  /// </summary>
  static void Grant(string p,SecurityIdentifier sid,bool write,bool remove) {
    // Checks ancestors again right before the ACL is read and rewritten.
    NoLinkedParents(p);
    const FileSystemRights rx=FileSystemRights.ReadAndExecute;
    // Write access covers creating, writing, appending, deleting and attributes, but only reads
    // permissions and cannot change ownership or ACLs.
    FileSystemRights wx=FileSystemRights.ReadAndExecute|FileSystemRights.ListDirectory|FileSystemRights.Traverse|FileSystemRights.AppendData|FileSystemRights.CreateDirectories|FileSystemRights.WriteData|FileSystemRights.CreateFiles|FileSystemRights.ExecuteFile|FileSystemRights.Delete|FileSystemRights.ReadAttributes|FileSystemRights.ReadExtendedAttributes|FileSystemRights.WriteAttributes|FileSystemRights.WriteExtendedAttributes|FileSystemRights.ReadPermissions;
    if(Directory.Exists(p)) {
      DirectorySecurity ds=Directory.GetAccessControl(p);
      FileSystemAccessRule rule=new FileSystemAccessRule(sid,write?wx:rx,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow);
      if(remove) ds.RemoveAccessRuleSpecific(rule); else ds.AddAccessRule(rule);
      Directory.SetAccessControl(p,ds);
    } else {
      FileSecurity fs=File.GetAccessControl(p);
      FileSystemAccessRule rule=new FileSystemAccessRule(sid,write?wx:rx,AccessControlType.Allow);
      if(remove) fs.RemoveAccessRuleSpecific(rule); else fs.AddAccessRule(rule);
      File.SetAccessControl(p,fs);
    }
  }
  /// <summary>
  /// Derives the container SID from the name, strips each root's grant using its recorded write
  /// flag, then deletes the profile. Missing roots are skipped as done. A reparse-point root is
  /// left untouched, and any failure makes the result false, which keeps the lease file for a later
  /// sweep.
  /// </summary>
  static bool RemoveProfile(string name,Dictionary<string,bool> roots) {
    IntPtr sid=IntPtr.Zero; bool clean=true;
    try {
      Marshal.ThrowExceptionForHR(DeriveAppContainerSidFromAppContainerName(name,out sid));
      SecurityIdentifier containerSid=new SecurityIdentifier(sid);
      foreach(var root in roots) {
        try {
          if(!Directory.Exists(root.Key)&&!File.Exists(root.Key)) continue;
          if((File.GetAttributes(root.Key)&FileAttributes.ReparsePoint)!=0) { clean=false; continue; }
          Grant(root.Key,containerSid,root.Value,true);
        } catch { clean=false; }
      }
      if(DeleteAppContainerProfile(name)<0) clean=false;
    } catch { clean=false; }
    finally { if(sid!=IntPtr.Zero) FreeSid(sid); }
    return clean;
  }
  /// <summary>
  /// Examines only lease files matching the task name pattern and always returns 0. A file is
  /// skipped if it is a reparse point, larger than 64 KiB, has a name not matching its recorded
  /// name, is less than 24 hours old, or belongs to a pid that is still running, even if that pid
  /// now belongs to another process. Any other error also skips the file silently, and a lease is
  /// deleted only when RemoveProfile reports full success.
  /// </summary>
  static int Sweep(string directory) {
    if(!Directory.Exists(directory)) return 0;
    if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) throw new Exception("Linked isolation ledger");
    foreach(string file in Directory.EnumerateFiles(directory,"BraroVio.Task.*.json")) {
      try {
        if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0 || new FileInfo(file).Length>65536) continue;
        var lease=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(file));
        string name=(string)lease["name"];
        if(!System.Text.RegularExpressions.Regex.IsMatch(name,"^BraroVio\\.Task\\.[a-f0-9]{32}$") || Path.GetFileName(file)!=name+".json") continue;
        // createdAt holds UtcNow ticks written by Main: a lease written 25 hours ago is processed,
        // while one written 23 hours ago is kept.
        DateTime created=new DateTime(Convert.ToInt64(lease["createdAt"]));
        if(DateTime.UtcNow-created<TimeSpan.FromHours(24)) continue;
        // GetProcessById throws ArgumentException when no process has that pid, which counts the
        // same as an exited process.
        try { if(!Process.GetProcessById(Convert.ToInt32(lease["pid"])).HasExited) continue; }
        catch(ArgumentException) {}
        var roots=new Dictionary<string,bool>();
        // The serializer yields nested objects as Dictionary<string,object> and booleans boxed,
        // hence the casts.
        foreach(var root in (Dictionary<string,object>)lease["roots"]) roots.Add(root.Key,(bool)root.Value);
        if(RemoveProfile(name,roots)) File.Delete(file);
      } catch {}
    }
    return 0;
  }
  /// <summary>
  /// Returns the path the OS reports for an open handle, converted back to normal form for
  /// comparison with GetFullPath results: \\?\UNC\srv\share becomes \\srv\share and \\?\C:\t
  /// becomes C:\t. A result of 0 or one that would not fit the 32768-character buffer throws.
  /// </summary>
  static string HandlePath(IntPtr handle) {
    StringBuilder sb=new StringBuilder(32768);
    uint n=GetFinalPathNameByHandle(handle,sb,32768,0); Check(n>0 && n<32768);
    string v=sb.ToString(); if(v.StartsWith(@"\\?\UNC\")) v=@"\\"+v.Substring(8); else if(v.StartsWith(@"\\?\")) v=v.Substring(4);
    return Path.GetFullPath(v);
  }
  /// <summary>
  /// Prints one file as Base64, but only if the file actually opened lies under the root's resolved
  /// path. The root is opened with backup semantics so a directory handle can be obtained.
  /// </summary>
  static int ReadImage(string root,string filename) {
    const uint FILE_FLAG_BACKUP_SEMANTICS=0x02000000,FILE_FLAG_OPEN_REPARSE_POINT=0x00200000,GENERIC_READ=0x80000000;
    const uint FILE_READ_ATTRIBUTES=0x80,FILE_SHARE_READ=1,FILE_SHARE_WRITE=2,FILE_SHARE_DELETE=4,OPEN_EXISTING=3;
    IntPtr rootHandle=CreateFile(root,FILE_READ_ATTRIBUTES,FILE_SHARE_READ|FILE_SHARE_WRITE|FILE_SHARE_DELETE,IntPtr.Zero,OPEN_EXISTING,FILE_FLAG_BACKUP_SEMANTICS,IntPtr.Zero);
    Check(rootHandle!=new IntPtr(-1)); try {
      // The trailing separator keeps C:\task from matching C:\tasks\x.
      string actualRoot=HandlePath(rootHandle),prefix=actualRoot.TrimEnd('\\')+"\\";
      // The final component is opened without following a reparse point, so a link is checked as
      // itself.
      IntPtr fileHandle=CreateFile(filename,GENERIC_READ,FILE_SHARE_READ|FILE_SHARE_WRITE|FILE_SHARE_DELETE,IntPtr.Zero,OPEN_EXISTING,FILE_FLAG_OPEN_REPARSE_POINT|0x00110000,IntPtr.Zero);
      Check(fileHandle!=new IntPtr(-1));
      using(var h=new Microsoft.Win32.SafeHandles.SafeFileHandle(fileHandle,true))
      {
        if(GetFileType(fileHandle)!=1) throw new Exception("Task images must be regular disk files");
        SingleLink(fileHandle);
        using(FileStream stream=new FileStream(h,FileAccess.Read)){
          // The path is taken from the open handle, not from filename, so the check applies to
          // what is really being read.
          string actual=HandlePath(stream.SafeFileHandle.DangerousGetHandle());
          if(!actual.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) throw new Exception("Image is outside the task directory");
          long length=stream.Length; if(length>10485760) throw new Exception("Image exceeds 10 MiB");
          // The cast to int is within range because length was limited to 10 MiB just above.
          byte[] bytes=new byte[(int)length]; int read=0;
          // A zero-byte read before the buffer is full means the file shrank after its length was
          // taken.
          while(read<bytes.Length){int n=stream.Read(bytes,read,bytes.Length-read); if(n==0)throw new Exception("Image changed during reading"); read+=n;}
          Console.Write(Convert.ToBase64String(bytes));
          return 0;
        }
      }
    } finally { CloseHandle(rootHandle); }
  }
  static int Main(string[] args) {
    Console.InputEncoding=new UTF8Encoding(false,true); Console.OutputEncoding=new UTF8Encoding(false);
    // Any failure prints only the message and returns 126.
    if(args.Length==3 && args[0]=="--read-image") try { return ReadImage(args[1],args[2]); } catch(Exception error){Console.Error.WriteLine(error.Message);return 126;}
    if(args.Length==3 && args[0]=="--canary") {
      // The canary returns 91 when the first path is readable. It writes the marker only when the
      // read is denied or fails with an IO error, and a failing write is not caught here.
      try { File.ReadAllText(args[1]); return 91; } catch(UnauthorizedAccessException) { } catch(IOException) { }
      File.WriteAllText(args[2],"qualified"); return 0;
    }
    // The name is the prefix plus 32 lowercase hex digits from the "N" format, which is exactly
    // the form Sweep's pattern accepts.
    string name="BraroVio.Task."+Guid.NewGuid().ToString("N"); IntPtr sid=IntPtr.Zero,list=IntPtr.Zero,env=IntPtr.Zero,capsData=IntPtr.Zero,stdio=IntPtr.Zero,job=IntPtr.Zero,capsIn=IntPtr.Zero; PROCESS pi=new PROCESS();
    var opened=new List<IntPtr>();
    var cleanupRoots=new Dictionary<string,bool>();
    string leasePath=null;
    SecurityIdentifier containerSid=null;
    IntPtr groups=IntPtr.Zero,capabilities=IntPtr.Zero;
    uint groupCount=0,capabilityCount=0;
    try {
      // The request is capped at 4194304 characters both before parsing and inside the serializer.
      string request=Console.In.ReadToEnd(); if(request.Length>4194304) throw new Exception("Sandbox request too large"); var r=new JavaScriptSerializer{MaxJsonLength=4194304}.Deserialize<Dictionary<string,object>>(request);
      if(r.ContainsKey("sweep")) return Sweep((string)r["leaseDirectory"]);
      // Exactly one capability SID is expected; its pointer is used both for provisioning and as
      // the child's capability.
      Check(DeriveCapabilitySidsFromName("BraroVio.ScientificRuntime.Read",out groups,out groupCount,out capabilities,out capabilityCount));
      if(capabilityCount!=1) throw new Exception("Unexpected runtime capability count");
      IntPtr runtimeSid=Marshal.ReadIntPtr(capabilities);
      // Grants read and execute on each runtime root to the capability SID rather than a
      // container, with no lease and no later removal. Roots that already have an explicit or
      // inherited allow rule with at least read and execute are left alone.
      if(r.ContainsKey("provisionRuntime") && (bool)r["provisionRuntime"]) {
        foreach(object p in (System.Collections.IEnumerable)r["runtimeRoots"]) {
          string root=Path.GetFullPath((string)p);
          NoLinkedParents(root);
          // C:\ trims to C:, which equals its path root and is refused; C:\data is not.
          if(root.TrimEnd('\\')==Path.GetPathRoot(root).TrimEnd('\\')) throw new Exception("Cannot grant an entire drive");
          SecurityIdentifier runtimeCapability=new SecurityIdentifier(runtimeSid);
          var existing=Directory.GetAccessControl(root).GetAccessRules(true,true,typeof(SecurityIdentifier));
          bool granted=false;
          foreach(FileSystemAccessRule rule in existing)
            if(rule.IdentityReference.Equals(runtimeCapability) && rule.AccessControlType==AccessControlType.Allow && (rule.FileSystemRights&FileSystemRights.ReadAndExecute)==FileSystemRights.ReadAndExecute) granted=true;
          if(!granted) { NoLinks(root,0,false); Grant(root,runtimeCapability,false,false); }
        }
        return 0;
      }
      string dir=Path.GetFullPath((string)r["directory"]); string exe=(string)r["command"];
      if(!Path.IsPathRooted(exe)||!File.Exists(exe)) throw new Exception("Sandbox requires an absolute executable path");
      // Only the working directory is checked for hard links and granted write access; each read
      // root gets a reparse-point check and read access.
      NoLinks(dir,0,true);
      cleanupRoots.Add(dir,true);
      // If a read root equals the working directory, its existing write entry is kept.
      foreach(object p in (System.Collections.IEnumerable)r["readRoots"]) { string root=Path.GetFullPath((string)p); NoLinks(root); if(root.TrimEnd('\\')==Path.GetPathRoot(root).TrimEnd('\\')) throw new Exception("Cannot grant an entire drive"); if(!cleanupRoots.ContainsKey(root)) cleanupRoots.Add(root,false); }
      string leaseDir=Path.GetFullPath((string)r["leaseDirectory"]);
      // The lease is written before the profile exists, so if the run ends after creation, Sweep
      // still finds a record of the name and roots.
      Directory.CreateDirectory(leaseDir);
      if((File.GetAttributes(leaseDir)&FileAttributes.ReparsePoint)!=0) throw new Exception("Linked isolation ledger");
      leasePath=Path.Combine(leaseDir,name+".json");
      // Records exactly the fields Sweep reads back: name, pid, tick count and roots with their
      // write flags.
      File.WriteAllText(leasePath,new JavaScriptSerializer().Serialize(new { name=name, pid=Process.GetCurrentProcess().Id, createdAt=DateTime.UtcNow.Ticks, roots=cleanupRoots }));
      // The profile is created with no capabilities, and its SID is released with FreeSid in
      // finally.
      Marshal.ThrowExceptionForHR(CreateAppContainerProfile(name,name,"BraroVio task command",IntPtr.Zero,0,out sid)); containerSid=new SecurityIdentifier(sid);
      foreach(var root in cleanupRoots) Grant(root.Key,containerSid,root.Value,false);
      // Enter the kill-on-close job before the initial thread resumes so
      // the whole child tree is impossible to create outside the sandbox.
      job=CreateJobObject(IntPtr.Zero,null);
      Check(job!=IntPtr.Zero);
      LIMIT limit=new LIMIT();
      // The memory cap comes from the request's memoryBytes, and the process count is 64.
      limit.basic.flags=0x2000|0x200|0x08; limit.basic.count=64; limit.jobMemory=new UIntPtr(Convert.ToUInt64(r["memoryBytes"]));
      Check(SetInformationJobObject(job,9,ref limit,Marshal.SizeOf(limit)));
      // The first call only reports the size needed for two attributes; the second initializes the
      // allocated list.
      IntPtr size=IntPtr.Zero; InitializeProcThreadAttributeList(IntPtr.Zero,2,0,ref size); list=Marshal.AllocHGlobal(size); Check(InitializeProcThreadAttributeList(list,2,0,ref size));
      SIDATTRIBUTE capability=new SIDATTRIBUTE{sid=runtimeSid,attributes=0x4};
      capsIn=Marshal.AllocHGlobal(Marshal.SizeOf(capability)); Marshal.StructureToPtr(capability,capsIn,false);
      CAPS caps=new CAPS{sid=sid,capabilities=capsIn,count=1};
      capsData=Marshal.AllocHGlobal(Marshal.SizeOf(caps)); Marshal.StructureToPtr(caps,capsData,false);
      // The CAPS block and the array it points to must stay allocated until CreateProcess returns,
      // so they are freed only in finally.
      Check(UpdateProcThreadAttribute(list,0,(IntPtr)0x00020009,capsData,(IntPtr)Marshal.SizeOf(caps),IntPtr.Zero,IntPtr.Zero));
      STARTEX s=new STARTEX(); s.start.cb=Marshal.SizeOf(s); s.start.flags=0x100; s.attributes=list;
      var handles=new List<IntPtr>();
      // Each standard handle is duplicated as an inheritable copy, and the copies are then used as
      // the child's input, output and error.
      foreach(int kind in new[]{-10,-11,-12}) { IntPtr h; Check(DuplicateHandle(GetCurrentProcess(),GetStdHandle(kind),GetCurrentProcess(),out h,0,true,2)); handles.Add(h); opened.Add(h); }
      s.start.input=handles[0]; s.start.output=handles[1]; s.start.error=handles[2];
      // The NUL device is opened, duplicated as inheritable, and the original closed; the copy is
      // passed to the child as a fourth handle, and its value is published in the environment.
      IntPtr rawNul=CreateFile("\\\\.\\NUL",unchecked((uint)(0x80000000|0x40000000)),1|2,IntPtr.Zero,3,0,IntPtr.Zero); Check(rawNul!=new IntPtr(-1));
      IntPtr nullHandle; try { Check(DuplicateHandle(GetCurrentProcess(),rawNul,GetCurrentProcess(),out nullHandle,0,true,2)); }
      finally { CloseHandle(rawNul); }
      opened.Add(nullHandle);
      handles.Add(nullHandle);
      // The handle-list attribute limits inheritance to these four handles, stored as an unmanaged
      // array of pointer-sized entries.
      stdio=Marshal.AllocHGlobal(IntPtr.Size*handles.Count); Marshal.Copy(handles.ToArray(),0,stdio,handles.Count); Check(UpdateProcThreadAttribute(list,0,(IntPtr)0x00020002,stdio,(IntPtr)(IntPtr.Size*handles.Count),IntPtr.Zero,IntPtr.Zero));
      // Only string values are kept. Keys are sorted ignoring case, so a later key that differs
      // only in case replaces an earlier one, and the two marker variables are set last so the
      // request cannot override them.
      var sourceEnv=(Dictionary<string,object>)r["environment"]; var values=new SortedDictionary<string,string>(StringComparer.OrdinalIgnoreCase);
      foreach(var item in sourceEnv) if(item.Value is string) values[item.Key]=(string)item.Value;
      values["BRAROVIO_TASK_SANDBOX"]="1"; values["BRAROVIO_NULL_HANDLE"]=nullHandle.ToInt64().ToString();
      // Each Key=Value entry ends in a null character, and one extra null ends the block.
      var block=new StringBuilder(); foreach(var item in values) block.Append(item.Key).Append('=').Append(item.Value).Append('\0'); block.Append('\0');
      env=Marshal.StringToHGlobalUni(block.ToString());
      StringBuilder cl=new StringBuilder(Quote(exe)); foreach(object o in (System.Collections.IEnumerable)r["args"]) cl.Append(' ').Append(Quote((string)o));
      // The child starts suspended, which is why the job assignment below comes before
      // ResumeThread.
      Check(CreateProcess(exe,cl,IntPtr.Zero,IntPtr.Zero,true,0x08000000|0x00000400|0x00080000|0x00000004,env,dir,ref s,out pi));
      Check(AssignProcessToJobObject(job,pi.process));
      Check(ResumeThread(pi.thread)!=uint.MaxValue);
      // The parent's start time is captured so that a new process reusing its pid is detected and
      // ends the wait.
      int parentPid=Convert.ToInt32(r["parentPid"]); Process parent=Process.GetProcessById(parentPid); DateTime birth=parent.StartTime;
      // Polls every 200 ms while the wait times out, and stops once the parent exits, disappears
      // or is replaced.
      while(WaitForSingleObject(pi.process,200)==258) {
        try { var current=Process.GetProcessById(parentPid); if(current.HasExited || current.StartTime!=birth) break; }
        catch(ArgumentException) { break; }
      }
      // When the loop ended because of the parent, the child is still running and its code 0x103
      // is reported as 125; finally then terminates it.
      uint code; GetExitCodeProcess(pi.process,out code); return (int)(code==0x00000103?125:code);
    } catch(Exception error) { Console.Error.WriteLine("BraroVio command isolation failed: "+error.Message); return 126; }
    finally {
      // Closing the job handle after termination also ends any remaining processes in the child
      // tree.
      if(pi.process!=IntPtr.Zero) { TerminateProcess(pi.process,125); CloseHandle(pi.process); }
      if(pi.thread!=IntPtr.Zero) CloseHandle(pi.thread);
      if(job!=IntPtr.Zero) CloseHandle(job);
      foreach(IntPtr h in opened) CloseHandle(h);
      if(list!=IntPtr.Zero) { DeleteProcThreadAttributeList(list); Marshal.FreeHGlobal(list); }
      if(capsIn!=IntPtr.Zero) Marshal.FreeHGlobal(capsIn);
      if(capsData!=IntPtr.Zero) Marshal.FreeHGlobal(capsData);
      if(stdio!=IntPtr.Zero) Marshal.FreeHGlobal(stdio);
      if(env!=IntPtr.Zero) Marshal.FreeHGlobal(env);
      // Profile cleanup runs only once a lease has been written; if cleanup is incomplete, the
      // lease file stays for Sweep.
      if(leasePath!=null && RemoveProfile(name,cleanupRoots)) { try { File.Delete(leasePath); } catch {} }
      if(sid!=IntPtr.Zero) FreeSid(sid);
      // Frees every SID in both derived arrays and then the arrays themselves.
      foreach(var allocation in new[]{Tuple.Create(groups,groupCount),Tuple.Create(capabilities,capabilityCount)}) if(allocation.Item1!=IntPtr.Zero) { for(int n=0;n<allocation.Item2;n++) LocalFree(Marshal.ReadIntPtr(allocation.Item1,n*IntPtr.Size)); LocalFree(allocation.Item1); }
    }
  }
}
