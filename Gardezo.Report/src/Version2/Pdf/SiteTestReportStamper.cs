/*
 * Adds a first-page contractor header and stamps every page with logos, a page number, a footer
 * address and a rule using iText page events. OnOpenDocument adds the contractor name and details
 * as document paragraphs once, while OnEndPage calls StampPage for each finished page, drawing
 * straight onto the writer's direct content above the page body.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Gardezo.GettextSharp;
using SkiaSharp;


namespace Gardezo.Report.Version2.Pdf;

using Image = iTextSharp.text.Image;

public class SiteTestReportStamper : PdfPageEventHelper
{
    private PdfStyle m_style;
    private StringFormatter m_sf;

    /// <summary>
    /// The same Image instance is rescaled and repositioned on every page it is stamped on.
    /// </summary>
    public Image ContractorLogo { get; set; }
    public string ContractorName { get; set; }
    public string ContractorDetails { get; set; }

    public SiteTestReportStamper(PdfStyle style, StringFormatter sf)
    {
        m_style = style;
        m_sf = sf;
    }

    // Implement some form of header on the first page.
    public override void OnOpenDocument(PdfWriter writer, Document document)
    {
        // Only add on the first page.

        if (!string.IsNullOrEmpty(ContractorName))
        {
            // The negative SpacingBefore pulls the name up toward the top of the page, and the
            // 54-point indent keeps it off the left edge.
            var n = new Paragraph(new Phrase(ContractorName, m_style.Header))
            {
                Alignment = Element.ALIGN_LEFT,
                IndentationLeft = 54.0f,
                SpacingBefore = -15.0f
            };
            n.SetLeading(0, 1.1f);
            document.Add(n);
        }


        if (!string.IsNullOrEmpty(ContractorDetails))
        {
            var n = new Paragraph(new Phrase(ContractorDetails, m_style.Header))
            {
                Alignment = Element.ALIGN_LEFT,
                IndentationLeft = 54.0f,
                SpacingAfter = 5.0f
            };
            n.SetLeading(0, 1.1f);
            document.Add(n);
        }
    }

    /// <summary>
    /// Passes no total, so totalPages stays -1 and only the bare page number is shown.
    /// </summary>
    public override void OnEndPage(PdfWriter writer, Document document)
    {
        // Render the logos and footer.
        StampPage(writer.DirectContent, document.PageSize, document.PageNumber);
    }

    public void StampPage(PdfContentByte over, iTextSharp.text.Rectangle pageSize, int pageNumber, int totalPages = -1)
    {

        // Paired with RestoreState at the end so the fill colour, stroke colour and line width set
        // here don't carry over to later drawing.
        over.SaveState();

        var gardezo_logo = AbstractPdfReport.GetEmbeddedImage("gardezo_hires_logo.png");
        gardezo_logo.ScaleToFit(150.0f, 41.0f);
        // On a 595-point-wide page with the logo scaled to 150 wide, x = 595 - 150 - 60 = 385, and
        // the logo's top edge sits 20 points below the top of the page.
        gardezo_logo.SetAbsolutePosition(pageSize.Width - gardezo_logo.ScaledWidth - 60.0f, pageSize.Height - 20.0f - gardezo_logo.ScaledHeight);
        over.AddImage(gardezo_logo);

        if (ContractorLogo != null)
        {
            ContractorLogo.ScaleToFit(150.0f, 41.0f);
            ContractorLogo.SetAbsolutePosition(60.0f, pageSize.Height - 20.0f - ContractorLogo.ScaledHeight);
            over.AddImage(ContractorLogo);
        }

        over.BeginText();

        over.SetColorFill(iTextSharp.text.BaseColor.Black);


        // Show page number at bottom.
        over.SetFontAndSize(m_style.BaseFont, 8);
        // The translated format string gets the page number and the total as its two arguments.
        if (totalPages > 0)
        {
            // The start point is shifted further left than in the single-number case because this
            // text is longer.
            over.SetTextMatrix(pageSize.Width / 2 - 30, m_style.MarginBottom - 15);
            over.ShowText(string.Format(m_sf.T("Report_PageNumber"), pageNumber, totalPages));
        }
        else
        {
            over.SetTextMatrix(pageSize.Width / 2 - 5, m_style.MarginBottom - 15);
            over.ShowText($"{pageNumber}");
        }

        // Always add website.
        over.SetColorFill(m_style.FooterColor);
        over.SetFontAndSize(m_style.BaseFont, 11);

        over.SetTextMatrix(pageSize.Width - 135, m_style.MarginBottom - 15);
        over.ShowText("www.vendor.example");

        over.EndText();

        over.SetLineWidth(1.5f);
        over.SetColorStroke(m_style.FooterColor);
        // The rule runs at the bottom-margin height, 30 points in from each side, with the footer
        // text 15 points below it.
        over.MoveTo(30, m_style.MarginBottom);
        over.LineTo(pageSize.Width - 30, m_style.MarginBottom);
        over.Stroke();

        over.RestoreState();
    }
}
