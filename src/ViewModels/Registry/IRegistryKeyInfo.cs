namespace DeepL.ViewModels.Registry
{
    using Microsoft.Win32;

    public interface IRegistryKeyInfo
    {
        /// <summary>
        /// Opens the key writable, or gives null when it does not exist.
        /// </summary>
        RegistryKey? OpenKey();

        RegistryKey CreateOrOpenKey();

        /// <summary>
        /// Deletes the key with its subkeys, if it exists.
        /// </summary>
        void DeleteKey();
    }
}
