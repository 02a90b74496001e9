namespace Obrotro.GroupPolicy.DataModel.Templates
{
    /// <summary>
    /// Constants shared by the template store and the template cmdlets
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The file extension of a template file, dot included
        /// </summary>
        public const string TemplateExtension = ".gpt";
    }
}
