/*
 * Reads, sets and replaces named object values; read and replace report success as a bool.
 */
namespace Common.Events
{
    public interface IPropertySource
    {
        bool GetPropertyValue(string name, out object value);
        void SetPropertyValue(string name, object value);
        bool ReplacePropertyValue(string name, object value);
    }
}
