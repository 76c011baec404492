/*
 * Stores JSON objects as text rows keyed by a string id in one SQLite table named documents. The
 * constructor opens the connection with a 60-second busy wait. Only when the store is writable
 * does it create the table and the serializer settings, which Put alone uses and which a read-only
 * Put never reaches. Each operation locks the connection, creates its command on first use and
 * reuses it with fresh bindings afterwards.
 */
using System;
using System.Collections.Generic;
using SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using Gardezo.Platform;
using Preserve = SQLite.PreserveAttribute;

namespace Gardezo.UnifyShared.Data
{
	/// <summary>SQLite backed data repository.</summary>
	public class SQLiteStore : IStore, IDisposable
	{
		public string FileName { get; private set; }

        public SQLiteStore(string fileName, bool readOnly = false)
        {
            FileName = fileName;
			m_readOnly = readOnly;

			m_connection = new SQLiteConnection(fileName, true);
			m_connection.BusyTimeout = TimeSpan.FromSeconds(60);

            if (!m_readOnly)
            {
                m_connection.CreateCommand("CREATE TABLE IF NOT EXISTS documents(id TEXT PRIMARY KEY NOT NULL, json TEXT NOT NULL);").ExecuteNonQuery();

                m_jsonSettings = new JsonSerializerSettings();
                // Enum values are serialized as their names rather than as numbers.
                m_jsonSettings.Converters.Add(new StringEnumConverter() { AllowIntegerValues = false });
            }
		}

		~SQLiteStore()
		{
			Dispose(false);
		}

		/// <summary>Clients should use Dispose() when done with the SQLiteStore.</summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// disposing is false only when called from the finalizer, where the connection is left
		/// alone. m_disposed makes repeated calls do nothing.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (m_disposed)
				return;

			if (disposing)
				m_connection.Dispose();

			m_disposed = true;
		}

		public void Put(string id, JObject json)     // if the store is read-only then this will silently fail (on the assumption that the data has already been cached)
		{
			if (m_readOnly)
				return;

			// The lock stops another thread from rebinding the shared command between Bind and
			// ExecuteNonQuery.
			lock (m_connection)
			{
				if (m_putCommand == null)
					m_putCommand = m_connection.CreateCommand("INSERT OR REPLACE INTO documents(id, json) VALUES(@id, @json);");

				m_putCommand.Bind("@id", id);
				// INSERT OR REPLACE on the id primary key means a second Put with the same id
				// overwrites the earlier row.
				m_putCommand.Bind("@json", JsonConvert.SerializeObject(json, m_jsonSettings));
				m_putCommand.ExecuteNonQuery();
			}
		}

		public JObject Get(string id)
		{
			JObject json;
			if (TryGet(id, out json))
				return json;

			throw new KeyNotFoundException(id);
		}

		public bool TryGet(string id, out JObject json)
		{
			lock (m_connection)
			{
				if (m_getCommand == null)
					m_getCommand = m_connection.CreateCommand("SELECT * FROM documents WHERE id = @id;");

				m_getCommand.Bind("@id", id);
				// Because id is the primary key, at most one row matches, and the first row is
				// returned. Its text is cast to JObject, which throws if the stored JSON is not an
				// object.
				foreach (var doc in m_getCommand.ExecuteQuery<Document>())
				{
					json = (JObject)JToken.Parse(doc.Json);
					return true;
				}

				json = null;
				return false;
			}
		}

		/// <summary>Removes the value for the passed in key.</summary>
		public void Remove(string id)                // if the store is read-only then this will silently fail
		{
			if (m_readOnly)
				return;

			lock (m_connection)
			{
				if (m_removeCommand == null)
					m_removeCommand = m_connection.CreateCommand("DELETE FROM documents WHERE id = @id;");

				m_removeCommand.Bind("@id", id);
				m_removeCommand.ExecuteNonQuery();
			}
		}

		/// <summary>Removes all key/value pairs in the repository.</summary>
		public void Clear()          // if the store is read-only then this will silently fail
		{
			if (m_readOnly)
				return;

			lock (m_connection)
			{
				if (m_clearCommand == null)
					m_clearCommand = m_connection.CreateCommand("DELETE FROM documents;");

				m_clearCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Maps rows of documents onto Id and Json for ExecuteQuery. Preserve keeps all of its
		/// members, including the empty constructor, from being stripped as unused.
		/// </summary>
		[Preserve(AllMembers = true)]
		[Table("documents")]
		class Document
		{
			public Document()
			{
			}

			[Column("id")]
			public string Id {get; set;}

			[Column("json")]
			public string Json {get; set;}
		}

		SQLiteConnection m_connection;
		JsonSerializerSettings m_jsonSettings;
		bool m_disposed;
		bool m_readOnly;

		SQLiteCommand m_putCommand;
		SQLiteCommand m_getCommand;
		SQLiteCommand m_removeCommand;
		SQLiteCommand m_clearCommand;
	}
}
