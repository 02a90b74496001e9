/*
 * Acts as a descriptor backed by one file whose contents are held in memory. Both sides report
 * stream storage, and the same memory stream goes to the machine side, the session side or both,
 * according to the switches. Refresh replaces the stream's contents with the file's bytes, and
 * Save writes the whole stream back to the path. The constructor calls Refresh, so the stream
 * holds the file's contents from the start.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;

namespace Obrotro.GroupPolicy.PsProvider.GpoTypes
{
    /// <summary>
    /// A GPO part kept in a file: -Computer or -User names the part the drive shows, -Xml its
    /// storage form. A missing file is an empty part.
    /// </summary>
    public class FileGpo : IDescriptor
    {
        private readonly String _path;
        private readonly Boolean _computer;
        private readonly Boolean _user;
        private readonly Boolean _xml;
        private readonly MemoryStream _stream = new MemoryStream();

        public static RuntimeDefinedParameterDictionary CreateParameters()
        {
            Log.Tracer.TraceInformation("FileGpo.cs-22");
            var parameters = new RuntimeDefinedParameterDictionary();
            // The path is mandatory in the File parameter set, which the three switches below also
            // join.
            parameters["FileGpo"] = new RuntimeDefinedParameter("FileGpo", typeof(String), new Collection<Attribute>
            {
                new ParameterAttribute { ParameterSetName = "File", Mandatory = true }
            });
            foreach (var name in new[] { "Computer", "User", "Xml" })
            {
                parameters[name] = new RuntimeDefinedParameter(name, typeof(SwitchParameter), new Collection<Attribute>
                {
                    new ParameterAttribute { ParameterSetName = "File" }
                });
            }
            return parameters;
        }

        public FileGpo(RuntimeDefinedParameterDictionary parameters)
        {
            _path = (String)parameters["FileGpo"].Value;
            _computer = LanguagePrimitives.IsTrue(parameters["Computer"].Value);
            _user = LanguagePrimitives.IsTrue(parameters["User"].Value);
            _xml = LanguagePrimitives.IsTrue(parameters["Xml"].Value);
            Refresh();
        }

        /// <summary>
        /// A side whose switch is not set gets null; with both switches set, the two sides share
        /// one stream.
        /// </summary>
        public Object GetMachineGpo() => _computer ? _stream : null;

        public Object GetMachineType() => GpoStorage.Stream;

        public Object GetSessionGpo() => _user ? _stream : null;

        public Object GetSessionType() => GpoStorage.Stream;

        public Boolean UseXml() => _xml;

        public void Save()
        {
            Log.Tracer.TraceInformation("FileGpo.cs-58 " + _path);
            // ToArray copies the whole buffer whatever the stream's position.
            File.WriteAllBytes(_path, _stream.ToArray());
        }

        public void Refresh()
        {
            // Truncating first makes a missing file give an empty stream rather than the previous
            // contents, and the final rewind lets the next reader start at the beginning.
            _stream.SetLength(0);
            if (File.Exists(_path))
            {
                _stream.Write(File.ReadAllBytes(_path));
            }
            _stream.Position = 0;
        }
    }
}
