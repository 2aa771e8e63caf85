/*
 * Runs the built Version2.exe end to end in fresh temp folders and checks where the generated
 * .pb.c/.pb.h files land. Run prepares folder/proto and returns the combined console text. Each
 * test then checks that text, the PSource folder beside proto, and what is left in proto.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Version2.Tests
{
  public class ProgramTests
  {
    /// <summary>
    /// Five levels above an output folder such as tests/Version2.Tests/bin/Debug/net8.0 is the
    /// repository root.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    // Runs the built Version2.exe under mono, as the README's start command does, in folder/proto beside two .proto files.
    private static string Run(string folder)
    {
      var proto = Directory.CreateDirectory(Path.Combine(folder, "proto")).FullName;
      // The parent of the output folder is the build configuration, e.g. Debug, so the exe is
      // taken from the same configuration.
      var configuration = new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, "..")).Name;
      File.Copy(Path.Combine(Root, "src/Crumb_Protobuf/pc/Version2/bin", configuration, "net48/Version2.exe"), Path.Combine(proto, "Version2.exe"));
      File.WriteAllText(Path.Combine(proto, "person.proto"), "syntax = \"proto2\";\nmessage Person { required int32 id = 1; }\n");
      File.WriteAllText(Path.Combine(proto, "point.proto"), "syntax = \"proto2\";\nmessage Point { required sint32 x = 1; }\n");
      var start = new ProcessStartInfo("mono", Path.Combine(proto, "Version2.exe")) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
      start.Environment["MONO_IOMAP"] = "all";
      start.Environment["LC_ALL"] = "C.UTF-8";
      // The stubs folder comes first on PATH, so any tool the exe starts by name is found there
      // before the system one.
      start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
      using var process = Process.Start(start);
      // Standard error is read asynchronously while standard output is read, so neither pipe can
      // fill up and block the process.
      var error = process.StandardError.ReadToEndAsync();
      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      return output + error.Result;
    }

    private static string[] Sources(string folder)
    {
      // Returns only the .c and .h names, sorted, so the leftovers can be compared as an array.
      return Directory.GetFiles(folder).Where(f => f.EndsWith(".c") || f.EndsWith(".h")).Select(Path.GetFileName).OrderBy(f => f).ToArray();
    }

    [Fact]
    public void MovesQuotedSourcesIntoPsourceFolder()
    {
      var folder = Directory.CreateTempSubdirectory().FullName;
      var psource = Directory.CreateDirectory(Path.Combine(folder, "PSource")).FullName;
      // This stale file must be gone afterwards, which shows that the old contents are cleared.
      File.WriteAllText(Path.Combine(psource, "stale.txt"), "old");

      Assert.Contains("生成结束!", Run(folder));
      Assert.Equal(new[] { "person.pb.c", "person.pb.h", "point.pb.c", "point.pb.h" }, Directory.GetFiles(psource).Select(Path.GetFileName).OrderBy(f => f));
      Assert.Contains("#include \"pb.h\"", File.ReadAllText(Path.Combine(psource, "point.pb.h")));
      Assert.DoesNotContain(Directory.GetFiles(psource).SelectMany(File.ReadAllLines), line => line.StartsWith("#include <"));
      Assert.Empty(Sources(Path.Combine(folder, "proto")));
    }

    [Fact]
    public void ShowsProtocErrorAndKeepsPsourceFolderWhenProtocFails()
    {
      var folder = Directory.CreateTempSubdirectory().FullName;
      File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "proto")).FullName, "broken.proto"), "syntax = \"proto2\";\nmessage Broken { required int32 id = ; }\n");
      var psource = Directory.CreateDirectory(Path.Combine(folder, "PSource")).FullName;
      File.WriteAllText(Path.Combine(psource, "old.pb.c"), "old");

      var output = Run(folder);
      Assert.Contains("broken.proto:2", output);
      Assert.DoesNotContain("生成结束!", output);
      // When generation fails, PSource keeps exactly its old file.
      Assert.Equal(new[] { "old.pb.c" }, Directory.GetFiles(psource).Select(Path.GetFileName));
    }

    [Fact]
    public void LeavesSourcesWithoutPsourceFolder()
    {
      var folder = Directory.CreateTempSubdirectory().FullName;

      // Without a PSource folder, the run reports failure and the generated sources stay in proto.
      Assert.Contains("生成失败!", Run(folder));
      Assert.Equal(new[] { "person.pb.c", "person.pb.h", "point.pb.c", "point.pb.h" }, Sources(Path.Combine(folder, "proto")));
    }
  }
}
