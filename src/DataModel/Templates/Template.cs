using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Obrotro.GroupPolicy.DataModel.Templates
{
    /// <summary>
    /// A template read from a template file. The whole document is kept as it was read, so that
    /// exporting writes back what was imported.
    /// </summary>
    public class Template
    {
        private Template(XElement document, string filePath)
        {
            Document = document;
            FilePath = filePath;
            Name = (string)document.Attribute("Name");
            var localizedName = (string)document.Attribute("LocalizedName");
            LocalizedName = string.IsNullOrEmpty(localizedName) ? Name : localizedName;
        }

        /// <summary>
        /// The name of the template; the store names its file after it
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The display name of the template; the name when the file gives none
        /// </summary>
        public string LocalizedName { get; private set; }

        /// <summary>
        /// The root element of the file the template was read from
        /// </summary>
        internal XElement Document { get; private set; }

        /// <summary>
        /// The file the template was read from
        /// </summary>
        internal string FilePath { get; private set; }

        /// <summary>
        /// Reads a template file. A file that is not XML, whose root is not a Template element or
        /// that has no usable Name attribute throws an InvalidDataException.
        /// </summary>
        internal static Template Load(string path)
        {
            XElement document;
            try
            {
                document = XElement.Load(path, LoadOptions.PreserveWhitespace);
            }
            catch (XmlException e)
            {
                throw new InvalidDataException($"'{path}' is not a template: it is not a valid XML file. {e.Message}", e);
            }

            if (document.Name != "Template")
            {
                throw new InvalidDataException($"'{path}' is not a template: its root element is not Template.");
            }
            var name = (string)document.Attribute("Name");
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidDataException($"'{path}' is not a template: it has no Name.");
            }
            // The name becomes a file name in the store, so it must not be able to leave the store.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
            {
                throw new InvalidDataException($"'{path}' is not a template: its Name '{name}' cannot be used as a file name.");
            }
            return new Template(document, path);
        }
    }
}
