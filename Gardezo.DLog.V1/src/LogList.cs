/*
 * Collects named values with a parallel list of column types, where a name added without a type
 * takes the fallback type chosen at construction. The array properties hand out the names, the
 * values, the values as objects, and the types.
 */
using System.Collections.Generic;
using Mirotix.Platform;

namespace Gardezo.DLog
{
    public class LogList<T>
    {
        #region Private Fields

        private Dictionary<string, T> m_fields;
        private List<DataType> m_types;
        private DataType m_defaultType;

        #endregion

        #region Constructors

        public LogList() : this(DataType.REAL) { }

        public LogList(DataType defaultType)
        {
            m_defaultType = defaultType;

            m_fields = new Dictionary<string, T>();
            m_types = new List<DataType>();
        }

        #endregion

        #region Public Members

        public T this[string index]
        {
            get { return m_fields[index]; }
            // Replacing a known name keeps its recorded type; only a new name is added, and it
            // gets the fallback type.
            set
            {
                if (m_fields.ContainsKey(index))
                    m_fields[index] = value;
                else
                    Add(index, value);
            }
        }

        public string[] Fields
        {
            get { return ArrayUtil<string>.Create(m_fields.Keys); }
        }

        public T[] Values
        {
            get { return ArrayUtil<T>.Create(m_fields.Values); }
        }

        public object[] Objects
        {
            get { return ArrayUtil<T>.ToObjectArray(m_fields.Values); }
        }

        public DataType[] Types
        {
            get { return m_types.ToArray(); }
        }

        public void Add(string field, T value)
        {
            Add(field, value, m_defaultType);
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate field before the type is recorded, so a rejected
        /// field adds no stray type.
        /// </summary>
        public void Add(string field, T value, DataType type)
        {
            m_fields.Add(field, value);
            m_types.Add(type);
        }

        #endregion
    }
}
