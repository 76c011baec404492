/*
 * Unpacks a raw ADC message from either of two protocol types into one object. Each constructor
 * fills only its own device family's fields, leaving the rest at 0, and both copy the updated
 * channel list and the sample number.
 */
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.Iva;
using Gardezo.CaaCore.Iwa;
using System.Collections.Generic;

namespace Gardezo.CaaCore
{
    public class RawAdcValues
    {
        public List<AdcChannel> ChannelList;
        public uint SampleNumber;

        // Iva fields
        public double BatteryVoltage;
        public double AttenPort;
        public double OverPower;
        public double RLPort3;
        public double RLPort4;
        public double RLPort5;
        public double RLPort6;

        // Iwa fields
        public double ReversePower;
        public double ForwardPower;
        public double Phase;

        /// <summary>
        /// Indices 0–3 map to RLPort3–RLPort6, 4 to attenuation, 5 to over-power and 6 to battery,
        /// so at least seven values are required.
        /// </summary>
        internal RawAdcValues(IvaProtoMan.RawADCValues values)
        {
            //iva stuff
            RLPort3 = values.Values[0];
            RLPort4 = values.Values[1];
            RLPort5 = values.Values[2];
            RLPort6 = values.Values[3];
            AttenPort = values.Values[4];
            OverPower = values.Values[5];
            BatteryVoltage = values.Values[6];

            ChannelList = new List<AdcChannel>();

            // Only the first ValuesUpdatedChannelListCount entries are converted.
            for (int i = 0; i < values.ValuesUpdatedChannelListCount; ++i)
            {
                ChannelList.Add(values.ValuesUpdatedChannelList[i].FromIvaProtoman());
            }

            SampleNumber = values.SampleNumber;
        }

        /// <summary>
        /// This message uses a different order: 0 forward, 1 phase, 2 reverse, 3 battery.
        /// </summary>
        internal RawAdcValues(IwaProtoMan.RawADCValues values)
        {
            //iwa stuff
            ReversePower = values.Values[2];
            ForwardPower = values.Values[0];
            Phase = values.Values[1];
            BatteryVoltage = values.Values[3];

            ChannelList = new List<AdcChannel>();

            for (int i = 0; i < values.ValuesUpdatedChannelListCount; ++i)
            {
                ChannelList.Add(values.ValuesUpdatedChannelList[i].FromIwaProtoman());
            }

            SampleNumber = values.SampleNumber;

        }
    }
}
