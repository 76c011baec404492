using System;
using System.Collections.Generic;
using System.Linq;


namespace Gardezo.IpaCommon
{
   /// <summary>
   /// Tracks instrument connections reported by registered factories or added by hand, and keeps at
   /// most one entry per type and endpoint and per type and identifier.
   /// </summary>
   public static class IPAManager
   {
      public const int GARDEZO_IPA_PORT = 8081;

      public static event ConnectionEventHandler ConnectionAdded;
      public static event ConnectionEventHandler ConnectionRemoved;

      public static void Start()
      {
         foreach (var f in m_factories)
            f.Start();
      }

      public static void Stop()
      {
         foreach (var f in m_factories)
            f.Stop();
      }

      /// <summary>
      /// Manually adds the specified connection information.
      /// </summary>
      /// <param name="connectionInfo">The connection information.</param>
      public static void AddConnection(ConnectionInfo connectionInfo)
      {
         // The device is queried before the shared handler runs, so a query failure here throws to
         // the caller and the connection is never added.
         QueryAndUpdateConnectionInfo(connectionInfo);
         OnConnectionAdded(connectionInfo);
      }

      public static void AddConnectionFactory(IConnectionFactory factory)
      {
         m_factories.Add(factory);
         // Factories report through the same handlers as manual adds, so duplicate filtering
         // applies to both paths.
         factory.ConnectionAdded += OnConnectionAdded;
         factory.ConnectionRemoved += OnConnectionRemoved;
      }

      /// <summary>
      /// Removes all connections with the specified identifier.
      /// </summary>
      public static void RemoveDevice(string identifier)
      {
         // Matches are copied to a list first because RemoveConnection changes the collection
         // being searched.
         var devices = m_connections.Where(c => c.Identifier == identifier).ToList();
         foreach (var device in devices)
            RemoveConnection(device);
      }

      public static void RemoveAllDevices()
      {
         // Iterates a copy so removing entries does not invalidate the enumeration.
         var connections = new List<ConnectionInfo>(m_connections);
         foreach (var c in connections)
            RemoveConnection(c);
      }

      static void QueryAndUpdateConnectionInfo(ConnectionInfo connectionInfo)
      {
         // The client is always closed in the finally block, even when Open or GetConfiguration
         // throws.
         var client = new Wellebex.IpaHub.Client(connectionInfo.Transport);
         try
         {
            client.Open();

            var config = client.GetConfiguration();

            connectionInfo.Identifier = config.SerialNumber;
            connectionInfo.Model = config.Model;
         }
         finally
         {
            client.Close();
         }
      }

      static void OnConnectionAdded(ConnectionInfo connectionInfo)
      {
         // A known connection for the same identifier supplies the model, which can skip the
         // device query when the factory already gave an identifier.
         var sameDevice = m_connections.FirstOrDefault(c => c.Identifier == connectionInfo.Identifier);
         if (sameDevice != null)
         {
            connectionInfo.Model = sameDevice.Model;
         }

         // Only queries when the identifier or model is still missing; a fully described
         // connection is never contacted here.
         if (string.IsNullOrEmpty(connectionInfo.Identifier) || string.IsNullOrEmpty(connectionInfo.Model))
         {
            try
            {
               QueryAndUpdateConnectionInfo(connectionInfo);
            }
            catch (Wellebex.IpaHub.ProtocolException)
            {
               // The GetConfiguration command is not supported on this transport
               if (string.IsNullOrEmpty(connectionInfo.Identifier))
               {
                  // Not supported, so use the endpoint as the identifier if not provided by the factory
                  connectionInfo.Identifier = connectionInfo.Endpoint;
               }
            }
            catch (Exception ex)
            {
               // Any other query failure drops the connection from every factory and returns
               // without adding it or raising ConnectionAdded.
               Console.WriteLine(String.Format("[IPAManager] Query Exception: {0}", ex));
               foreach (var f in m_factories)
                  f.RemoveConnection(connectionInfo);
               return;
            }
         }

         // Remove same connection type with a different identifier and same endpoint
         foreach (var c in m_connections)
         {
            // Same type and endpoint but a new identifier means another device now answers at that
            // endpoint.
            if (c.Type == connectionInfo.Type &&
              c.Identifier != connectionInfo.Identifier &&
               c.Endpoint == connectionInfo.Endpoint)
            {
               RemoveConnection(c);
               break;
            }
         }

         // Remove same connection type with the same identifier and a different endpoint
         foreach (var c in m_connections)
         {
            // Same type and identifier at a new endpoint means the device has moved, for example
            // to a new address.
            if (c.Type == connectionInfo.Type &&
                c.Identifier == connectionInfo.Identifier &&
                c.Endpoint != connectionInfo.Endpoint)
            {
               RemoveConnection(c);
               break;
            }
         }

         // If we already have a connection with the same connection type, identifier, and endpoint, ignore this new
         // connection.  This is common in the case where the device announces itself on more multiple transports such
         // as mDNS
         foreach (var c in m_connections)
         {
            if (c.Type == connectionInfo.Type &&
              c.Identifier == connectionInfo.Identifier &&
              c.Endpoint == connectionInfo.Endpoint)
            {
               return;
            }
         }

         // ConnectionAdded is raised only for connections that were actually stored.
         m_connections.Add(connectionInfo);
         ConnectionAdded?.Invoke(connectionInfo);
      }

      /// <summary>
      /// Removal started here also tells every factory to forget the connection, so it is not
      /// reported again.
      /// </summary>
      static void RemoveConnection(ConnectionInfo connectionInfo)
      {
         if (m_connections.Remove(connectionInfo))
         {
            ConnectionRemoved?.Invoke(connectionInfo);

            foreach (var f in m_factories)
               f.RemoveConnection(connectionInfo);
         }
      }

      /// <summary>
      /// A removal reported by a factory is not passed back to the factories, which avoids echoing
      /// it to its source.
      /// </summary>
      static void OnConnectionRemoved(ConnectionInfo connectionInfo)
      {
         if (m_connections.Remove(connectionInfo))
         {
            ConnectionRemoved?.Invoke(connectionInfo);
         }
      }

      static List<IConnectionFactory> m_factories = new List<IConnectionFactory>();
      static List<ConnectionInfo> m_connections = new List<ConnectionInfo>();
   }
}
