/*
 * PDF renderer for Tx states that reuses RL rendering, titled with the translated Tx name
 * upper-cased.
 */
namespace Gardezo.Report.Version2.Pdf;

public class TxRenderer: RlRenderer
{
    protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
    {
        return sf.T(Report.TestTypeName[TestType.Tx]).ToUpper(sf.Culture);
    }
}
