/*
 * Renders swept PIM reports exactly like fixed PIM, except that the state heading is translated
 * and then upper-cased.
 */
using System;
using iTextSharp.text;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Units;

namespace Gardezo.Report.Version2.Pdf
{
  public class ProductionSweptPimRenderer : ProductionPimRenderer
  {
    protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
    {
      return sf.T(Report.TestTypeName[TestType.SweptPIM]).ToUpper(sf.Culture);
    }
  }
}
