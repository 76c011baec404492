/*
 * Enumerates the kinds of document that can be filed against a device.
 */
using System.ComponentModel.DataAnnotations;

namespace Gardezo.NimbusCommon.Models
{
	public enum DeviceDocumentType
	{
		CalibrationCertificate,
		CalibrationFile,
		CharacterisationCertificate,
		TestReport,
		License
	}
}
