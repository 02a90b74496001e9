namespace Obrotro.GroupPolicy.DataModel.Templates
{
    /// <summary>
    /// What to do when an imported template has the name of a stored one
    /// </summary>
    public enum CollisionAction
    {
        /// <summary>
        /// Keep the stored template and import nothing
        /// </summary>
        Skip,
        /// <summary>
        /// Leave the decision to the user; the import fails and the store is left as it is
        /// </summary>
        Prompt,
        /// <summary>
        /// Replace the stored template with the imported one
        /// </summary>
        Overwrite
    }
}
