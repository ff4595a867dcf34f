/*
 * Runs TaskCommand.exe under mono as a child process in a fresh temp folder per test, then checks
 * its exit code, stderr text and the files it leaves. Run reads stderr asynchronously before
 * writing standard input, so a full stderr pipe cannot stall the exchange. One test reaches the
 * private static Quote method through reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

// Starts TaskCommand.exe under mono the way its calling program starts it, each test in its own folder.
public class TaskCommandTests : IDisposable
{
  readonly string dir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));
  public TaskCommandTests() { Directory.CreateDirectory(dir); }
  public void Dispose() { Directory.Delete(dir,true); }
  string In(string name) { return Path.Combine(dir,name); }

  int Run(string input,out string error,params string[] args) {
    string exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"TaskCommand.exe"),line="\""+exe+"\"";
    // Each argument is wrapped in double quotes so paths with spaces stay one argument.
    foreach(string a in args) line+=" \""+a+"\"";
    var info=new ProcessStartInfo("mono",line){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardError=true,WorkingDirectory=dir};
    using(var p=Process.Start(info)) {
      var stderr=p.StandardError.ReadToEndAsync();
      // With null input nothing is written, but stdin is still closed so the child sees end of
      // input.
      if(input!=null) p.StandardInput.Write(input);
      p.StandardInput.Close(); p.WaitForExit(); error=stderr.Result; return p.ExitCode;
    }
  }

  [Fact]
  public void CanaryPassesOnlyWhenTheReadIsRefused() {
    string error;
    // A missing file means the read fails, giving exit 0 and "qualified"; a readable file gives
    // exit 91 and no output.
    Assert.Equal(0,Run(null,out error,"--canary",In("missing.txt"),In("out.txt")));
    Assert.Equal("qualified",File.ReadAllText(In("out.txt")));
    File.WriteAllText(In("secret.txt"),"secret");
    Assert.Equal(91,Run(null,out error,"--canary",In("secret.txt"),In("out2.txt")));
    Assert.False(File.Exists(In("out2.txt")));
  }

  [Fact]
  public void SweepSkipsAMissingLedgerAndRefusesALinkedOne() {
    string error;
    Assert.Equal(0,Run("{\"sweep\":true,\"leaseDirectory\":\"leases\"}",out error));
    Directory.CreateDirectory(In("real"));
    Process.Start("ln",$"-s \"{In("real")}\" \"{In("link")}\"").WaitForExit();
    Assert.Equal(126,Run("{\"sweep\":true,\"leaseDirectory\":\"link\"}",out error));
    Assert.Contains("Linked isolation ledger",error);
  }

  [Fact]
  public void RequestSizeIsBoundAt4MiB() {
    // About 3,000,050 characters stays under 4 MiB (4,194,304); adding 1,200,000 spaces gives
    // about 4,200,050, which is over.
    string error,request="{\"sweep\":true,\"leaseDirectory\":\"leases\",\"pad\":\""+new string('x',3000000)+"\"}";
    Assert.Equal(0,Run(request,out error));
    Assert.Equal(126,Run(request+new string(' ',1200000),out error));
    Assert.Contains("Sandbox request too large",error);
  }

  [Fact]
  public void QuoteEscapesForTheWindowsParser() {
    var quote=Type.GetType("TaskCommand, TaskCommand").GetMethod("Quote",BindingFlags.NonPublic|BindingFlags.Static);
    // The quote inside is escaped, and the trailing backslash is doubled because the closing quote
    // follows it.
    Assert.Equal("\"a\\\"b\\\\\"",quote.Invoke(null,new object[]{"a\"b\\"}));
    // Backslashes not followed by a quote stay single.
    Assert.Equal("\"C:\\Program Files\\tool\\x.exe\"",quote.Invoke(null,new object[]{@"C:\Program Files\tool\x.exe"}));
  }
}
