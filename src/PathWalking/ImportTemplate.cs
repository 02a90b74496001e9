/*
 * Implements Import-CtxGPTemplate. Each resolved path is confirmed, then imported through
 * TemplateManager.Import, and each returned template is written to the pipeline as a PowerShell
 * object. Import is given OnCollision, which chooses skip, prompt or overwrite from the NoClobber
 * and Force switches.
 */
using System;
using System.Linq;
using System.Management.Automation;

using Obrotro.GroupPolicy.DataModel.Templates;

namespace Obrotro.GroupPolicy.PsProvider.PathWalking
{
    [Cmdlet(VerbsData.Import, "CtxGPTemplate", SupportsShouldProcess = true)]
    public class ImportTemplate : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 1, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true), ValidateNotNullOrEmpty]
        public string[] Path { get; set; }

        [Parameter]
        public SwitchParameter Force { get; set; }

        [Parameter]
        public SwitchParameter NoClobber { get; set; }

        protected override void ProcessRecord()
        {
            Log.Tracer.TraceInformation("ImportTemplate.cs-45");
            // Wildcards can expand one path into several files; each is confirmed and imported
            // separately. A path that cannot be resolved becomes an error record, and the
            // remaining paths are still imported.
            foreach (var path in Path.SelectMany(f =>
            {
                try
                {
                    // The provider information is discarded; only the resolved file system paths
                    // are used.
                    return GetResolvedProviderPathFromPSPath(f ?? string.Empty, out _);
                }
                catch (SessionStateException e)
                {
                    WriteError(e.ErrorRecord);
                    return Enumerable.Empty<string>();
                }
            }))
            {
                if (!ShouldProcess(path, Properties.Resources.ImportTemplate))
                {
                    continue;
                }

                try
                {
                    var template = TemplateManager.Import(path, OnCollision);
                    // A null result writes nothing. An exception from one file becomes an
                    // ImportFailed error, and the loop moves on to the next path.
                    if (template != null)
                    {
                        WriteObject(template.ConvertToPsObject());
                    }
                }
                catch (Exception e)
                {
                    WriteError(new ErrorRecord(e, "ImportFailed", ErrorCategory.InvalidData, path));
                }
            }
        }

        /// <summary>
        /// NoClobber is checked first, so with both switches set the template is skipped with an
        /// ErrorTemplateExists record. Without either switch the choice is Prompt, and Force alone
        /// gives Overwrite.
        /// </summary>
        private CollisionAction OnCollision(Template template)
        {
            Log.Tracer.TraceInformation($"ImportTemplate.cs-70 {NoClobber} {Force}");

            if (NoClobber)
            {
                WriteError(new ErrorRecord(new ArgumentException(Properties.Resources.ErrorTemplateExists(template.LocalizedName)), "ErrorTemplateExists", ErrorCategory.InvalidArgument, template));
                return CollisionAction.Skip;
            }
            if (!Force)
            {
                return CollisionAction.Prompt;
            }

            return CollisionAction.Overwrite;
        }
    }
}
