/*
 * Contract for writing report content into an open iText document. It receives the writer, style,
 * formatter, data bundle, state, test points, an asset path and lists of units for limits.
 */
using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Gardezo.Platform.Units;

namespace Gardezo.Report.Version2.Pdf
{
    public interface IContentRenderer
    {
        void Render(PdfWriter writer, Document document, PdfStyle style,
            StringFormatter sf, Bundle bundle, State state,
            List<TestPoint> testPoints, string assetPath,
            List<HashSet<Unit>> limitUnits);
    }
}
