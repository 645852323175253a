namespace Modding.Bench
{
    /// <summary>Where bench settings are kept, as text under a key.</summary>
    public interface ISettingsStore
    {
        /// <summary>Null when nothing is saved under the key.</summary>
        string Read(string key);

        void Write(string key, string value);
    }
}
