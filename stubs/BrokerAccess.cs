// Stand-in for the delivery controller's policy store: each controller keeps its session and
// machine policies as two files in a folder of its name under the temp folder.
using System;
using System.IO;

namespace Obrotro.GroupPolicy.PsProvider.GpoTypes
{
    public static class BrokerAccess
    {
        public static void LoadPolicyFiles(string controller, MemoryStream session, MemoryStream machine)
        {
            var folder = GetFolder(controller);
            Load(Path.Combine(folder, "Session.xml"), session);
            Load(Path.Combine(folder, "Machine.xml"), machine);
        }

        public static void SavePolicyFiles(MemoryStream session, MemoryStream machine, string controller, Guid loggingId)
        {
            var folder = GetFolder(controller);
            Directory.CreateDirectory(folder);
            if (session != null)
            {
                File.WriteAllBytes(Path.Combine(folder, "Session.xml"), session.ToArray());
            }

            if (machine != null)
            {
                File.WriteAllBytes(Path.Combine(folder, "Machine.xml"), machine.ToArray());
            }
        }

        private static string GetFolder(string controller)
        {
            return Path.Combine(Path.GetTempPath(), "GroupPolicyControllers", controller);
        }

        private static void Load(string file, MemoryStream stream)
        {
            stream.SetLength(0);
            if (File.Exists(file))
            {
                var bytes = File.ReadAllBytes(file);
                stream.Write(bytes, 0, bytes.Length);
            }

            stream.Position = 0;
        }
    }
}
