/*
 * List of UNO PropertyValue entries, with shortcuts for adding a named value and a readable form
 * for trace output.
 */
using System.Collections.Generic;
using System.Linq;
using uno;

namespace unoidl.com.sun.star.beans
{
    class PropertyValueList : List<PropertyValue>
    {
        public void Add(string name, Any value)
        {
            Add(new PropertyValue { Name = name, Value = value });
        }

        /// <summary>
        /// Wraps the value in an Any typed by the compile-time T.
        /// </summary>
        public void Add<T>(string name, T value)
        {
            Add(name, new Any(typeof(T), value));
        }

        public override string ToString()
        {
            return string.Join("; ", this.Select(p => string.Format("{0} = {1}", p.Name, p.Value)));
        }
    }
}
