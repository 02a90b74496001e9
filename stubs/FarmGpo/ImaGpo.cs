// Stand-in for the legacy farm's GPO library (PSE.FarmGpo.dll), which the provider loads by
// reflection: each farm server keeps its machine and session policies as two files in a folder of
// its name under the temp folder, held in memory once read.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;

namespace Obrotro.CMI.PSE.FarmGpo
{
    public static class ImaGpo
    {
        private static readonly Dictionary<string, MemoryStream[]> Farms = new Dictionary<string, MemoryStream[]>(StringComparer.OrdinalIgnoreCase);

        public static RuntimeDefinedParameterDictionary Parameters
        {
            get
            {
                var parameters = new RuntimeDefinedParameterDictionary();
                parameters["FarmServer"] = new RuntimeDefinedParameter(
                    "FarmServer", typeof(string), new Collection<Attribute>
                    {
                        new ParameterAttribute { ParameterSetName = "Farm", Mandatory = true }
                    });
                return parameters;
            }
        }

        public static IEnumerable<RuntimeDefinedParameterDictionary> InitializeDefaultDrives()
        {
            var parameters = Parameters;
            parameters["FarmServer"].Value = "localhost";
            parameters["Name"] = new RuntimeDefinedParameter
            {
                Name = "Name",
                Value = "Farm",
            };
            yield return parameters;
        }

        public static Stream GetMachineGpo(RuntimeDefinedParameterDictionary parameters)
        {
            var stream = GetStreams(parameters)[0];
            stream.Position = 0;
            return stream;
        }

        public static Stream GetSessionGpo(RuntimeDefinedParameterDictionary parameters)
        {
            var stream = GetStreams(parameters)[1];
            stream.Position = 0;
            return stream;
        }

        public static void Save(RuntimeDefinedParameterDictionary parameters)
        {
            var streams = GetStreams(parameters);
            var folder = GetFolder(parameters);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "Machine.xml"), streams[0].ToArray());
            File.WriteAllBytes(Path.Combine(folder, "Session.xml"), streams[1].ToArray());
        }

        public static void Refresh(RuntimeDefinedParameterDictionary parameters)
        {
            Load(parameters, GetStreams(parameters));
        }

        private static string GetFolder(RuntimeDefinedParameterDictionary parameters)
        {
            return Path.Combine(Path.GetTempPath(), "GroupPolicyFarms", (string)parameters["FarmServer"].Value);
        }

        private static MemoryStream[] GetStreams(RuntimeDefinedParameterDictionary parameters)
        {
            var server = (string)parameters["FarmServer"].Value;
            lock (Farms)
            {
                if (!Farms.TryGetValue(server, out var streams))
                {
                    streams = new[] { new MemoryStream(), new MemoryStream() };
                    Load(parameters, streams);
                    Farms[server] = streams;
                }

                return streams;
            }
        }

        private static void Load(RuntimeDefinedParameterDictionary parameters, MemoryStream[] streams)
        {
            var folder = GetFolder(parameters);
            Load(Path.Combine(folder, "Machine.xml"), streams[0]);
            Load(Path.Combine(folder, "Session.xml"), streams[1]);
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
