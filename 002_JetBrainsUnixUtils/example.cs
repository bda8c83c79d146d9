#:project UnixUtils.csproj
// Prints the per-user temp folder that the library finds or creates.
using System;
using JetBrains.Unix.Utils;

Console.WriteLine(UnixTempDirUtil.CalculatePerUserTempDir());
