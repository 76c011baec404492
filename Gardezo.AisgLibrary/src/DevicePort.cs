/*
 * Identifies an attachable port by ID and type, with equality based on ID alone.
 */
using Gardezo.FtdiSharp;
using System;

namespace Gardezo.AisgLibrary
{
    public class DevicePort
    {
        public DevicePort(String id, DevicePortType type)
        {
            ID = id;
            Type = type;
        }

        public DevicePortType Type { get; set; }
        public String ID { get; set; }

        public override string ToString()
        {
            return ID.ToString();
        }
        /// <summary>
        /// Type is ignored, so ("COM3", Serial) equals ("COM3", USB); non-DevicePort objects fall
        /// back to reference equality.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if(obj is DevicePort)
            {
                return this.ID.Equals((obj as DevicePort).ID);
            }
            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return ID?.GetHashCode() ?? 0;
        }
    }
}
