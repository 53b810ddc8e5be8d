namespace Optimizer
{
    /// <summary>
    /// Type of scanned item.
    /// </summary>
    public enum BrokenItemType
    {
        /// <summary>
        /// This is just a Windows file.
        /// </summary>
        File,
        /// <summary>
        /// This is a shortcut, located on the Desktop or in Desktop Icons section.
        /// </summary>
        Shortcut,
        /// <summary>
        /// This is a registry key, contained in a Registry.
        /// </summary>
        RegistryKey,
        /// <summary>
        /// This is a registry value, contained in a registry key.
        /// </summary>
        RegistryValue,
        /// <summary>
        /// This is just a temporary file, located in a Temp directory.
        /// </summary>
        TemporaryFiles,
        /// <summary>
        /// This is a scheduled Windows maintenance task.
        /// </summary>
        TaskScheduler,
    }
}
