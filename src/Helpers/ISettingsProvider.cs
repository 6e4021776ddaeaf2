/*
 * Key-based settings store offering both untyped and generic get and set accessors.
 */
namespace DrasaVex.Helpers;

public interface ISettingsProvider
{
    bool Contains(string key);
    object? Get(string key);
    void Set(string key, object value);
    T? Get<T>(string key);
    void Set<T>(string key, T value);
}
