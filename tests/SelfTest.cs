/*
 * Runs Dalnono.exe under mono with --self-test and a new temp data directory, then expects exit
 * code 0 within a minute and a self-test.json there reporting 15 of 15 checks passed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dalnono.Tests {
public class SelfTestJob {
 [Fact] public void SelfTestPassesAllChecks(){
  string dir=Path.Combine(Path.GetTempPath(),"dalnono-"+Path.GetRandomFileName()),exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Dalnono.exe");
  var p=Process.Start(new ProcessStartInfo("mono","\""+exe+"\" --self-test --data-dir \""+dir+"\""){UseShellExecute=false});
  Assert.True(p.WaitForExit(60000));Assert.Equal(0,p.ExitCode);
  var result=(System.Collections.Generic.IDictionary<string,object>)Data.Json.DeserializeObject(File.ReadAllText(Path.Combine(dir,"self-test.json")));
  Assert.Equal(15,result["passed"]);Assert.Equal(15,((object[])result["checks"]).Length);
 }
}
}
