// Stand-in for Windows' local group policy object: the folders that hold its machine and user
// parts, kept under the local application data folder.
using System;
using System.IO;

namespace Obrotro.GroupPolicy.Stubs
{
    public static class LocalGroupPolicy
    {
        public static string GetFolder(bool machine)
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "GroupPolicy",
                machine ? "Machine" : "User");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
