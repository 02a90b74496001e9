/*
 * Implements Export-CtxGPTemplate. It looks up a stored template by name, turns the given path
 * into a target file, and writes the template there after confirmation. NoClobber stops the export
 * when the file exists, and Force only clears a read-only attribute on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;

using Obrotro.GroupPolicy.DataModel.Templates;

namespace Obrotro.GroupPolicy.PsProvider.PathWalking
{
    [Cmdlet(VerbsData.Export, "CtxGPTemplate", SupportsShouldProcess = true)]
    public class ExportTemplate : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipelineByPropertyName = true), ValidateNotNullOrEmpty]
        public string TemplateName { get; set; }

        [Parameter(Position = 1)]
        public string Path { get; set; }

        [Parameter]
        public SwitchParameter Force { get; set; }

        [Parameter]
        public SwitchParameter NoClobber { get; set; }

        protected override void ProcessRecord()
        {
            Log.Tracer.TraceInformation("ExportTemplate.cs-48 " + TemplateName);

            // Only the file-name part counts, so "C:\x\Base" looks up Base, compared
            // case-insensitively in the current culture.
            TemplateName = System.IO.Path.GetFileName(TemplateName);
            var template = TemplateManager.LoadTemplates().Templates.FirstOrDefault(t => TemplateName.Equals(t.Name, StringComparison.CurrentCultureIgnoreCase));
            if (template == null)
            {
                WriteError(new ErrorRecord(new FileNotFoundException(Properties.Resources.ErrorTemplateNotFound(TemplateName)), "TemplateNotFound", ErrorCategory.ObjectNotFound, TemplateName));
                return;
            }

            // An existing directory gets the template name plus Constants.TemplateExtension
            // appended, and a path without an extension gets the extension. Example: folder C:\out
            // and template Base give C:\out\Base followed by the extension.
            Path = GetUnresolvedProviderPathFromPSPath(Path ?? string.Empty);
            if (Directory.Exists(Path))
            {
                Path = System.IO.Path.Combine(Path, template.Name + Constants.TemplateExtension);
            }
            else if (string.IsNullOrEmpty(System.IO.Path.GetExtension(Path)))
            {
                Path += Constants.TemplateExtension;
            }

            if (File.Exists(Path))
            {
                // Without NoClobber, an existing file goes on to the export. This check comes
                // before ShouldProcess, so -WhatIf still reports the error.
                if (NoClobber)
                {
                    WriteError(new ErrorRecord(new UnauthorizedAccessException(Properties.Resources.ErrorFileExists(TemplateName)), "NoClobber", ErrorCategory.PermissionDenied, Path));
                    return;
                }
            }

            // Under -WhatIf or a declined confirmation nothing is written, and the read-only
            // attribute is left as it is.
            if (!ShouldProcess(Properties.Resources.ExportTarget(template.Name, Path), Properties.Resources.ExportTemplate))
            {
                Log.Tracer.TraceExit("ExportTemplate.cs-85 " + template.Name + " " + Path);
                return;
            }

            // Only with Force and after confirmation is the read-only bit cleared; other
            // attributes stay.
            if (Force && File.Exists(Path) && ((File.GetAttributes(Path) & FileAttributes.ReadOnly) != 0))
            {
                File.SetAttributes(Path, File.GetAttributes(Path) & ~FileAttributes.ReadOnly);
            }

            TemplateManager.Export(Path, template);
        }
    }
}
