/*
 * PDF renderer for swept PIM states, titled with the translated test name in upper case.
 */
namespace Gardezo.Report.Version2.Pdf;

public class SweptPimRenderer: PimRenderer
{
    protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
    {
        return sf.T(Report.TestTypeName[TestType.SweptPIM]).ToUpper(sf.Culture);
    }
}
