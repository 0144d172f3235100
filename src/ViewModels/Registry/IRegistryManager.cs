namespace DeepL.ViewModels.Registry
{
    public interface IRegistryManager
    {
        /// <summary>
        /// Gives access to the key at the path, which need not exist yet.
        /// </summary>
        IRegistryKeyInfo Get(string keyPath);
    }
}
