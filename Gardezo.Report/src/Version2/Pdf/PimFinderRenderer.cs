/*
 * Renders PIM Finder results with the RxRenderer layout, changing only the state title to the
 * localized test name in upper case.
 */
using System;

namespace Gardezo.Report.Version2.Pdf
{
    public class PimFinderRenderer : RxRenderer
    {
        protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
		{
            return sf.T(Report.TestTypeName[TestType.PIMFinder]).ToUpper(sf.Culture);
		}
    }
}
