using System; using System.IO; using TestDriven.Services.Reflector; using Xunit;
namespace TestDriven.Tests { public class ScratchReflector { [Fact] public void X() {
 using (Session s = new Session()) {
  s.Studio.ShowCallStack(typeof(global::Reflector.RemoteController).Assembly.Location, "Reflector.BrowserForm.Execute", "Reflector.BrowserForm", "command", "value");
  string f, c; string r = typeof(EnvDTE.DTE).Assembly.Location + "\n" + typeof(EnvDTE.DTE).Assembly.CodeBase + "\n" + AppDomain.CurrentDomain.ShadowCopyFiles + "\n";
  try { r += StackFrameUtils.GetAssemblyFileAndCref(s.Studio.DTE.Debugger.CurrentStackFrame, out f, out c) + f + c; } catch (Exception e) { r += e; }
  File.WriteAllText("/tmp/scratch-r.txt", r);
 }}}}
