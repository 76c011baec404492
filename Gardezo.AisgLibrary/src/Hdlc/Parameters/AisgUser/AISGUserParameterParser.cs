using System;
using System.Collections.Generic;
using System.IO;

namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
	class AISGUserParameterParser
	{
		/// <summary>
		/// 0x80 | 0x70 is 0xF0, the group identifier expected before the user parameters.
		/// </summary>
		public const byte USER_GROUP_IDENTIFIER = 0x80 | 0x70;
		public byte GroupIdentifier
		{
			get { return USER_GROUP_IDENTIFIER; }
		}

		/// <summary>
		/// Returns null when the group id does not match, when the group length overruns the
		/// stream, or when nothing was parsed.
		/// </summary>
		public static ParameterBase[] Parse(DateTime frameReceived, Stream parameterData, AISGLog theLog)
		{
			//Expect the next octet to be the AISG User group id (0xF0)
			byte groupId = (byte)parameterData.ReadByte();
			// A ReadByte of -1 at end of stream casts to 0xFF and is rejected here.
			if (groupId != USER_GROUP_IDENTIFIER)
				return null;

			List<AISGUserParameterBase> parsedParameters = new List<AISGUserParameterBase>();
			//Get the GL, this is the length of the parameter list in this group.
			int totalLength = parameterData.ReadByte();

			//Make sure we have at least the GL worth of data.
			if (totalLength > parameterData.Length - parameterData.Position)
			{
				theLog.LogErrorMessage(DateTime.Now, "Invalid AISG User Group Length", "The length specified in the GL field of the AISG User parameter subfield is larger than the available frame data", null);
				return null;
			}

			// Each pass takes two header octets plus PL data octets from the group length, so a
			// group of 5 holding one 3-byte parameter ends at 0.
			while (totalLength > 0)
			{
				//Get the paramID.
				byte paramID = (byte)parameterData.ReadByte();
				//Get the PL for the param.
				byte paramLength = (byte)parameterData.ReadByte();
				//reduce the total length by 2 (for the paramID & PL)
				totalLength -= 2;

				//Check that there is enough length left for the full parameter length (specified by PL)
				if (paramLength > totalLength)
				{
					// The overrun is only logged; the full PL is still read and the remaining
					// length goes negative, which ends the loop.
					theLog.LogErrorMessage(DateTime.Now, "Invalid AISG User Parameter Length", string.Format("The length specified for the parameter id 0x{0:X2} is {1}, but there are {2} bytes left in the parameter field.", paramID, paramLength, totalLength), null);
				}

				//Read the param data.
				byte[] paramData = new byte[paramLength];
				// Zero-length parameters yield an empty array rather than null.
				if (paramLength != 0)
				{
					// The number of bytes actually read is not checked, so short data leaves
					// trailing zeros in paramData.
					parameterData.Read(paramData, 0, paramLength);
					//reduce the total length by the PL for the param.
					totalLength -= paramLength;
				}

				//Create the AISG User parameter object according to paramID.
				switch (paramID)
				{
					case 0x01:
						parsedParameters.Add(new UniqueIdentifier(paramData));
						break;
                    case 0x02:
                        parsedParameters.Add(new NodeAddress(paramData));
						break;
					case 0x03:
						parsedParameters.Add(new DeviceScanBitMask(paramData));
						break;
					case 0x04:
						parsedParameters.Add(new DeviceType(paramData));
						break;
					case 0x09:
                        parsedParameters.Add(new AISG11ProtocolVersion(paramData));
						break;
					case 0x05:
						parsedParameters.Add(new AISG203GPPReleaseID(paramData));
						break;
					case 0x06:
						parsedParameters.Add(new AISG20VendorCode(paramData));
						break;
					case 0x07:
						// The reset command carries no data, so any bytes read for it are dropped.
						parsedParameters.Add(new AISG20ResetDeviceCommand());
						break;
					case 0x14:
						parsedParameters.Add(new AISG20ProtocolVersion(paramData));
						break;
					case 0x15:
						parsedParameters.Add(new AISG20DeviceTypeSubstance(paramData));
						break;
					// Unknown ids are logged and skipped, and parsing continues with the next
					// parameter.
					default :
						theLog.LogErrorMessage(DateTime.Now, "Unknown AISG 1.1 User Parameter", string.Format("A AISG User parameter id of 0x{0:X2}, length {1} was ignored. Data from parameter supplied.", paramID, paramLength), paramData);
						break;
				}
			}
			if (parsedParameters.Count > 0)
				return parsedParameters.ToArray();

			return null;
		}
	}
}
