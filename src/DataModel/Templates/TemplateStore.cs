using System.Collections.Generic;

namespace Obrotro.GroupPolicy.DataModel.Templates
{
    /// <summary>
    /// A snapshot of the templates found in the store when it was loaded
    /// </summary>
    public class TemplateStore
    {
        internal TemplateStore(IEnumerable<Template> templates)
        {
            Templates = templates;
        }

        /// <summary>
        /// Every readable template in the store
        /// </summary>
        public IEnumerable<Template> Templates { get; private set; }
    }
}
