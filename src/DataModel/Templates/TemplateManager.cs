using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Obrotro.GroupPolicy.PsProvider;

namespace Obrotro.GroupPolicy.DataModel.Templates
{
    /// <summary>
    /// Reads, exports and imports templates. The store is a folder under the user's application
    /// data holding one file a template, named after the template.
    /// </summary>
    public static class TemplateManager
    {
        private static string StorePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Obrotro", "GroupPolicy", "Templates");

        /// <summary>
        /// Reads every template in the store; files that cannot be read as templates are skipped.
        /// </summary>
        public static TemplateStore LoadTemplates()
        {
            var store = StorePath;
            var templates = new List<Template>();
            if (Directory.Exists(store))
            {
                // The extension is checked again because on Windows "*.gpt" also matches longer
                // extensions such as ".gptx".
                foreach (var file in Directory.EnumerateFiles(store, "*" + Constants.TemplateExtension)
                    .Where(f => Constants.TemplateExtension.Equals(Path.GetExtension(f), StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        templates.Add(Template.Load(file));
                    }
                    catch (Exception e) when (e is InvalidDataException || e is IOException || e is UnauthorizedAccessException)
                    {
                        Log.Tracer.TraceInformation("TemplateManager.cs-39 skipped " + file + " " + e.Message);
                    }
                }
            }
            return new TemplateStore(templates);
        }

        /// <summary>
        /// Writes the template's document to path, replacing any existing file. A read-only file
        /// makes this throw UnauthorizedAccessException.
        /// </summary>
        public static void Export(string path, Template template)
        {
            Log.Tracer.TraceInformation("TemplateManager.cs-52 " + template.Name + " " + path);
            template.Document.Save(path, SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Copies the template file at path into the store and returns the stored template. When
        /// a stored template has the same name (ignoring case), onCollision is asked with the
        /// imported template: Skip returns null, Overwrite replaces the stored file, and Prompt
        /// leaves the store as it is and throws InvalidOperationException.
        /// </summary>
        public static Template Import(string path, Func<Template, CollisionAction> onCollision)
        {
            Log.Tracer.TraceInformation("TemplateManager.cs-64 " + path);
            var template = Template.Load(path);
            var existing = LoadTemplates().Templates.FirstOrDefault(t => template.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase));

            string target;
            if (existing != null)
            {
                var action = onCollision(template);
                Log.Tracer.TraceInformation("TemplateManager.cs-72 " + template.Name + " " + action);
                if (action == CollisionAction.Skip)
                {
                    return null;
                }
                if (action != CollisionAction.Overwrite)
                {
                    throw new InvalidOperationException($"Template '{template.Name}' already exists; use -Force to overwrite it or -NoClobber to skip it.");
                }
                // The stored file is replaced in place, so the store never holds two files for
                // one name.
                target = existing.FilePath;
            }
            else
            {
                Directory.CreateDirectory(StorePath);
                target = Path.Combine(StorePath, template.Name + Constants.TemplateExtension);
            }

            template.Document.Save(target, SaveOptions.DisableFormatting);
            return Template.Load(target);
        }
    }
}
