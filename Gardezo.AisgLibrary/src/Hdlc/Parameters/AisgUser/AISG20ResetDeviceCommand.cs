/*
 * Parameter with ID 7 that carries no data: RawData always returns an empty array and ignores any
 * value assigned to it.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
	public class AISG20ResetDeviceCommand : AISGUserParameterBase
	{
		public AISG20ResetDeviceCommand()
			: base(AISGUserParameter.AISG20ResetDeviceCommand)
		{}

		internal override byte[] RawData
		{
			get { return new byte[0]; }
			set
			{}
		}

		public override string ToString()
		{
			return "AISG2.0 Reset Device Command";
		}
	}
}
