/*
 * Runs protoc with the nanopb plugin in the program's base directory, then rewrites the #include
 * lines of every .c and .h file there to use quotes. It then empties the first sibling directory
 * whose name starts with "psource", compared case-insensitively, and moves those files into it.
 * The three steps must run in this order, since each one works on the files the previous step left
 * in the base directory. If no psource directory exists, Main returns before ReadKey. Any
 * exception is printed, followed by the key wait.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Version2
{
  class Program
  {
    private static string ProtobufCmd = "protoc --nanopb_out=. *.proto";

    static void Main(string[] args)
    {
      try
      {
        var currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // BaseDirectory normally ends with a separator, so appending "..\" names its parent.
        var directory = new DirectoryInfo(string.Format("{0}..\\", currentDirectory));
        Console.WriteLine(directory);
        Cmd(currentDirectory, ProtobufCmd);
        Console.WriteLine(" 李明(builder@example.com)=》  生成protobuf .c .h");

        Thread.Sleep(100);
        SourceFileChanger(currentDirectory);
        Thread.Sleep(100);
        // The query is lazy and is enumerated twice, once by FirstOrDefault and once by Any.
        var psourceDirectories = directory.GetDirectories().Where(p => p.Name.ToLower().StartsWith("psource"));
        var targetDirectory = psourceDirectories.Select(p => p.FullName).FirstOrDefault();
        if (psourceDirectories.Any())
          MoveToDirectoryFile(currentDirectory, targetDirectory);
        else
        {
          Console.WriteLine(" 李明(builder@example.com)=》  生成失败!");
          return;
        }
        Console.WriteLine(" 李明(builder@example.com)=》  生成结束!");
      }
      catch (Exception E)
      {
        Console.WriteLine(E.Message);
      }
      Console.ReadKey();
    }

    private static void Cmd(string workingDirectory, string cmd)
    {
      var p = new Process();
      p.StartInfo.FileName = "cmd.exe";
      p.StartInfo.UseShellExecute = false;
      p.StartInfo.RedirectStandardInput = true;
      p.StartInfo.RedirectStandardOutput = true;
      p.StartInfo.RedirectStandardError = false;
      p.StartInfo.WorkingDirectory = workingDirectory;
      p.StartInfo.CreateNoWindow = false;
      p.Start();
      // Appending "&exit" makes cmd.exe quit after the command, so the ReadToEnd call below can
      // reach end of stream.
      p.StandardInput.WriteLine(cmd + "&exit");
      p.StandardInput.AutoFlush = true;
      string output = p.StandardOutput.ReadToEnd();
      Console.WriteLine(output);
      p.WaitForExit();
      // A nonzero exit code is thrown and caught in Main, which skips the rewrite and move steps.
      if (p.ExitCode != 0) throw new Exception(" 李明(builder@example.com)=》  生成失败! " + cmd + " exit code " + p.ExitCode);
      p.Close();
    }

    private static void SourceFileChanger(string directory)
    {
      var allFiles = Directory.GetFiles(directory);

      foreach (var file in allFiles)
      {
        if (file.ToLower().EndsWith(".c") || file.ToLower().EndsWith(".h"))
        {
          var lines = File.ReadAllLines(file);
          for (int i = 0; i < lines.Length; i++)
          {
            if (lines[i].Trim().StartsWith("#include"))
            {
              // Every bracket on the line is replaced, so #include <pb.h> becomes #include "pb.h".
              if (lines[i].Contains("<")) lines[i] = lines[i].Replace(@"<", "\"");
              if (lines[i].Contains(">")) lines[i] = lines[i].Replace(@">", "\"");
            }
          }
          File.WriteAllLines(file, lines);
          FileInfo fileInfo = new FileInfo(file);
          Console.WriteLine(" 李明(builder@example.com)=》  " + fileInfo.Name + " 修改结束!");
        }
      }
    }

    private static void MoveToDirectoryFile(string _currentDirectory, string _targetDirectory)
    {
      DirectoryInfo targetDir = new DirectoryInfo(_targetDirectory);

      // Only top-level files are deleted, and subdirectories stay. Emptying first keeps File.Move
      // below from hitting an existing name.
      foreach (FileInfo fileinfo in targetDir.GetFiles())
      {
        File.Delete(fileinfo.FullName);
      }

      DirectoryInfo copydir = new DirectoryInfo(_currentDirectory);
      var allFiles = copydir.GetFiles();
      foreach (FileInfo file in allFiles)
      {
        if (file.FullName.ToLower().EndsWith(".h") || file.FullName.ToLower().EndsWith(".c"))
        {
          File.Move(file.FullName, _targetDirectory + @"\" + file.Name);
          Console.WriteLine("Move " + file.FullName);
        }
      }
    }
  }
}
