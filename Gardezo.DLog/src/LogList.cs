using System.Collections.Generic;

using Gardezo.Platform;

namespace Gardezo.DLog;

/// <summary>
/// Creates a list of log data.
/// </summary>
/// <typeparam name="T">The type of data to be logged.</typeparam>
public class LogList<T>
{
    /// <summary>
    /// Keys and types are kept in separate collections, so Types lines up with Fields only by
    /// insertion order, which Dictionary does not promise once entries are removed.
    /// </summary>
    private readonly Dictionary<string, T> m_fields;
    /// <summary>
    /// One entry per Add call, parallel to the field keys; the indexer setter adds a new field
    /// through Add.
    /// </summary>
    private readonly List<DataType> m_types;
    private readonly DataType m_defaultType;

    /// <summary>
    /// Creates a <see cref="LogList{T}"/>.
    /// </summary>
    public LogList() : this(DataType.REAL)
    {
    }

    /// <summary>
    /// Creates a <see cref="LogList{T}"/>.
    /// </summary>
    /// <param name="defaultType">The <see cref="DataType"/> to default to when a type is not specified.</param>
    public LogList(DataType defaultType)
    {
        // Used by the two-argument Add; the parameterless constructor sets it to REAL.
        m_defaultType = defaultType;
        m_fields = new Dictionary<string, T>();
        m_types = new List<DataType>();
    }

    /// <summary>
    /// A <see cref="T"/> indexed by field.
    /// </summary>
    /// <param name="index">The field to get or set.</param>
    /// <returns>The <see cref="T"/> at the specified field.</returns>
    public T this[string index]
    {
        get => m_fields[index];
        set
        {
            if (m_fields.ContainsKey(index))
                m_fields[index] = value;
            else
                Add(index, value);
        }
    }

    /// <summary>
    /// Returns the fields are in this <see cref="LogList{T}"/>.
    /// </summary>
    public string[] Fields => ArrayUtil<string>.Create(m_fields.Keys);

    /// <summary>
    /// Returns the <see cref="T"/>s in this <see cref="LogList{T}"/>.
    /// </summary>
    public T[] Values => ArrayUtil<T>.Create(m_fields.Values);

    /// <summary>
    /// Returns an array of <see cref="object"/>s in this <see cref="LogList{T}"/>.
    /// </summary>
    public object[] Objects => ArrayUtil<T>.ToObjectArray(m_fields.Values);

    /// <summary>
    /// Returns an array of <see cref="DataType"/>s in this <see cref="LogList{T}"/>.
    /// </summary>
    public DataType[] Types => m_types.ToArray();

    /// <summary>
    /// Adds a value to a field.
    /// </summary>
    /// <param name="field">The field to add a value to.</param>
    /// <param name="value">The value to add.</param>
    public void Add(string field, T value)
    {
        Add(field, value, m_defaultType);
    }

    /// <summary>
    /// Adds a value to a field.
    /// </summary>
    /// <param name="field">The field to add a value to.</param>
    /// <param name="value">The value to add.</param>
    /// <param name="type">The <see cref="DataType"/> to use for this field when the table is created in the database.</param>
    public void Add(string field, T value, DataType type)
    {
        // Throws on a duplicate field before the type is recorded, so a failed Add leaves both
        // collections unchanged.
        m_fields.Add(field, value);
        m_types.Add(type);
    }
}
