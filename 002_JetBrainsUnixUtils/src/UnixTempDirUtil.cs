/*
 * Picks a private temp directory for the current effective user under the system temp path and
 * exits the process if none can be had. It first checks that the system temp path exists and can
 * be read and written, then tries numbered names in turn. A missing name is created with mode 0700
 * and returned. An existing one is reused only if it has exactly mode 0700, is a directory and is
 * owned by the process EUID. Failures are logged and the next number is tried, with errno values
 * formatted by GetErrnoString.
 */
using System;
using System.Globalization;
using System.IO;
using Mono.Unix;
using Mono.Unix.Native;

namespace JetBrains.Unix.Utils {
  public static class UnixTempDirUtil {
    public static string CalculatePerUserTempDir()
    {
      string systemTempPath = Path.GetTempPath();
      bool tempPathExists = Directory.Exists(systemTempPath);
      if (!tempPathExists)
      {
        Console.Error.WriteLine("FATAL: System temp directory {0} does not exists. Very unusual on Unix systems, check your settings", systemTempPath);
        // Exit code 200 is used for each fatal path in this method.
        Environment.Exit(200);
      }

      bool tempPathWritable = Syscall.access(systemTempPath, AccessModes.R_OK | AccessModes.W_OK) == 0;
      if (!tempPathWritable)
      {
        Console.Error.WriteLine("FATAL: System temp directory {0} should be accessible for write and execute. Very unusual on Unix systems, check your settings", systemTempPath);
        Environment.Exit(200);
      }

      // Let's say it's OK for JetBrains to create 100 directories with random suffix and current-user name to avoid
      // clashes.
      for (int iter = 1; iter < 100; iter++)
      {
        // This'll be like "/var/tmp/JetBrainsPerUserTemp-501-1" (/tmp/ on Linux)
        // We need UID suffix to share this directory between copies of product running as different users
        string userSpecificTempDirName = string.Format(CultureInfo.InvariantCulture, "JetBrainsPerUserTemp-{0}-{1}", Syscall.geteuid(), iter);
        
        // With the EUID 501 on the first pass, this gives a name like JetBrainsPerUserTemp-501-1
        // inside the system temp path.
        string userSpecificTempPath = Path.Combine(systemTempPath, userSpecificTempDirName);
        
        // lstat describes a symbolic link itself rather than its target, so an existing entry is
        // judged by its own mode, type and owner.
        int status = Syscall.lstat(userSpecificTempPath, out var statbuf);
        // Read errno only when lstat failed, because errno is meaningful only after a failing
        // call.
        var stat_err_num = status != 0 ? Stdlib.GetLastError() : (Errno)0;
        
        bool directoryDoesNotExist = status != 0 && stat_err_num == Errno.ENOENT;
        if (directoryDoesNotExist)
        {
          // If another process creates the same path between lstat and mkdir, mkdir fails, and the
          // loop moves on to the next suffix.
          int mkdirStatus = Syscall.mkdir(userSpecificTempPath, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IXUSR); // 0700 / drwx------   Read, Write, eXecutable for owner only
          var mkdir_err_num = mkdirStatus != 0 ? Stdlib.GetLastError() : (Errno)0;
          
          bool mkdirCreatedDirectory = mkdirStatus == 0;
          if (mkdirCreatedDirectory)
          {
            return userSpecificTempPath;
          }
          else
          {
            Console.Error.WriteLine("CalculateTempDir: [ERROR] mkdir '{0}' returned {1}", userSpecificTempPath, GetErrnoString(mkdir_err_num));
            continue;
          }
        }
        
        bool directoryExists = status == 0;
        if (directoryExists)
        {
          // https://stackoverflow.com/questions/15415041/how-can-i-determine-if-a-user-has-permissions-to-create-files-in-a-directory-on
          // have to check permissions manually

          bool hasProperAccessMode = ((statbuf.st_mode & (FilePermissions.S_IRWXU | FilePermissions.S_IRWXG | FilePermissions.S_IRWXO)) == (FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IXUSR)); // 0700 / drwx------   Read, Write, eXecutable for owner only
          if (!hasProperAccessMode)
          {
            Console.Out.WriteLine($"CalculateTempDir: [WARN] stat '{userSpecificTempPath}' returned access mode 0{Convert.ToString((int)(statbuf.st_mode & FilePermissions.ACCESSPERMS), 8)}, required 0700 to reuse temp directory");
            continue;
          }

          // The mode check above ignores type bits, so a plain file with mode 0700 would pass it
          // and is rejected here.
          bool isDirectory = ((statbuf.st_mode & FilePermissions.S_IFDIR) == FilePermissions.S_IFDIR);
          if (!isDirectory)
          {
            Console.Out.WriteLine($"CalculateTempDir: [WARN] stat: '{userSpecificTempPath}' is not a directory");
            continue;
          }

          // An entry with the right mode made by another user cannot be reused, because the owner
          // must match the EUID used in the name.
          bool isOwnedByCurrentUser = statbuf.st_uid == Syscall.geteuid();
          if (!isOwnedByCurrentUser)
          {
            Console.Out.WriteLine($"CalculateTempDir: [WARN] stat '{userSpecificTempPath}' returned UID {statbuf.st_uid}, required {Syscall.geteuid()} (process EUID)");
            continue;
          }

          // ----- Wow, all clear, believed to be ours -----

          return userSpecificTempPath;
        }
        
        // Reached when lstat failed with an errno other than ENOENT, such as EACCES. The loop then
        // tries the next suffix.
        Console.Error.WriteLine("CalculateTempDir: [WARN] stat '{0}' returned {1}", userSpecificTempPath, GetErrnoString(stat_err_num));
      }
      
      Console.Error.WriteLine("FATAL: Could not create per-user temp directory in system temp '{0}', see errors above", systemTempPath);
      Environment.Exit(200);
      // Environment.Exit never returns, but the method still needs a statement that ends this path
      // without a return value.
      throw new Exception();
    }

    private static string GetErrnoString(Errno errno)
    {
      if (errno == (Errno)0) return "OK";
      
      string errnoName;
      try
      {
        errnoName = Enum.GetName(typeof(Errno), errno);
      }
      catch (ArgumentException)
      {
        errnoName = "";
      }
      // The code is printed as four hex digits, so errno 2 becomes "ENOENT(ERR: 0002)". If GetName
      // throws, only the hex part stays.
      return errnoName + "(ERR: " + ((int)errno).ToString("X4") + ")";
    }
  }
}
