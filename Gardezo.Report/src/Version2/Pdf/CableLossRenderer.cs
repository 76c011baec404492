using iTextSharp.text;
using iTextSharp.text.pdf;
using Gardezo.Report;
using Gardezo.Platform.Units;

namespace Gardezo.Report.Version2.Pdf
{
	/// <summary>
	/// Renders the test according to specific rules.
	/// </summary>
	public class CableLossRenderer : RlRenderer
	{
		protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
		{
			// The title is upper-cased with the formatter's culture, so the result follows the
			// report language.
			return sf.T(Report.TestTypeName[TestType.CableLoss]).ToUpper(sf.Culture);
		}
	}
}
