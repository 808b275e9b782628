/*
 * A string-keyed property store that can fall back to a parent store. Reads search this dictionary
 * first and then each ancestor in turn. SetPropertyValue overwrites the entry wherever in that
 * chain the key first exists, and adds a new entry to this dictionary only when no level has the
 * key, so a child can change a value its parent owns.
 */
using System.Collections.Generic;

namespace Common.Events
{
    public class PropertyDictionary : Dictionary<string, object>, IPropertySource
    {
        private PropertyDictionary parent;

        public PropertyDictionary()
        {
        }

        public PropertyDictionary(PropertyDictionary parent)
        {
            this.parent = parent;
        }

        public bool GetPropertyValue(string name, out object result)
        {
            result = null;
            return this.TryGetValue(name, out result) || (this.parent != null && this.parent.GetPropertyValue(name, out result));
        }

        public void SetPropertyValue(string name, object value)
        {
            if (!this.ReplacePropertyValue(name, value))
            {
                this.Add(name, value);
            }
        }

        public bool ReplacePropertyValue(string name, object value)
        {
            if (this.ContainsKey(name))
            {
                this.Remove(name);
                this.Add(name, value);
                return true;
            }

            return (this.parent != null && this.parent.ReplacePropertyValue(name, value));
        }

    }
}
