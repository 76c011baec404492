/*
 * Defines product document types, the folder prefix each type's files use, and the link between a
 * product and a stored document id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Gardezo.NimbusCommon.Models
{
	public enum ProductDocumentType
	{
		ConformityDeclaration,
		Datasheet,
		InstallationGuide,
		UserManual
	}

	public static class ProductDocumentTypeExtensions
	{
		/// <summary>
		/// Each prefix ends with '/', ready to be placed before a file name; a value outside the
		/// four defined types throws ArgumentOutOfRangeException.
		/// </summary>
		public static string GetBlobFolder(this ProductDocumentType documentType)
		{
			return documentType switch
			{
				ProductDocumentType.ConformityDeclaration => "conformityDeclarations/",
				ProductDocumentType.Datasheet => "datasheets/",
				ProductDocumentType.InstallationGuide => "installationGuides/",
				ProductDocumentType.UserManual => "userManuals/",
				_ => throw new ArgumentOutOfRangeException(nameof(documentType), documentType, "Unsupported document type"),
			};
		}
	}

	/// <summary>
	/// Links one document id of a given type to a product through ProductId.
	/// </summary>
	public class ProductDocument
	{
		public ProductDocumentType DocumentType { get; set; }
		public string DocumentId { get; set; }
		public int ProductId { get; set; }
		public Product? Product { get; set; }
	}
}
