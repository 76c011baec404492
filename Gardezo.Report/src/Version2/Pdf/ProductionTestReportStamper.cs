/*
 * Draws the page furniture of a production test report as iTextSharp page events. When the
 * document opens, the contractor name and details, if set, are added as paragraphs at the top of
 * the first page. After each page ends, StampPage draws on the direct content layer: the product
 * logo at the top right, the optional contractor logo at the top left, a footer page number, a web
 * address and a rule along the bottom margin. Called directly with a total page count, StampPage
 * prints a formatted "page of total" text instead of the bare number.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Gardezo.Report.Version2.Pdf
{
	using Image = iTextSharp.text.Image;

	public class ProductionTestReportStamper : PdfPageEventHelper
	{
		private PdfStyle m_style;
		private StringFormatter m_sf;

		public Image ContractorLogo { get; set; } = null;
		public string ContractorName { get; set; } = null;
		public string ContractorDetails { get; set; } = null;

		public ProductionTestReportStamper(PdfStyle style, StringFormatter sf)
		{
			this.m_style = style;
			this.m_sf = sf;			
		}

		public override void OnOpenDocument(PdfWriter writer, Document document)
		{
			if (!string.IsNullOrEmpty(ContractorName))
			{
				Paragraph paragraph = new Paragraph(new Phrase(ContractorName, m_style.Header));
				paragraph.Alignment = Element.ALIGN_LEFT;
				// Both paragraphs are indented 54 points (10 * 5.4) so they sit beside the
				// contractor logo drawn at the left.
				paragraph.IndentationLeft = 10 * 5.4f;
				paragraph.SetLeading(0, 1.1f);
				paragraph.SpacingBefore = -15;
				document.Add(paragraph);
			}

			if (!string.IsNullOrEmpty(ContractorDetails))
			{
				Paragraph paragraph = new Paragraph(new Phrase(ContractorDetails, m_style.Header));
				paragraph.Alignment = Element.ALIGN_LEFT;
				paragraph.IndentationLeft = 10 * 5.4f;
				paragraph.SetLeading(0, 1.1f);
				paragraph.SpacingAfter = 5;
				document.Add(paragraph);
			}

		}

		public override void OnEndPage(PdfWriter writer, Document document)
		{			
			StampPage(writer.DirectContent, document.PageSize, document.PageNumber);
		}

		public void StampPage(PdfContentByte over, Rectangle pageSize, int pageNumber, int totalPages = -1)
		{
			// SaveState here and RestoreState at the end keep the fonts, colors and line width set
			// below from leaking into other content on the direct layer.
			over.SaveState();

			// Right Logo:
			Image logo = AbstractPdfReport.GetEmbeddedImage("gardezo_hires_logo.png");
			logo.ScaleToFit(150, 41);
			// The logo's right edge sits 60 points inside the page's right edge and its top 20
			// points below the page top; the contractor logo mirrors this 60 points from the left.
			logo.SetAbsolutePosition(pageSize.Width - logo.ScaledWidth - 60, (pageSize.Height - 20f) - logo.ScaledHeight);
			over.AddImage(logo);
			
			// Custom Logo:
			if (ContractorLogo != null)
			{
				ContractorLogo.ScaleToFit(150, 41);
				ContractorLogo.SetAbsolutePosition(60, (pageSize.Height - 20f) - ContractorLogo.ScaledHeight);
				over.AddImage(ContractorLogo);
			}

			over.BeginText();			
			over.SetColorFill(BaseColor.Black);			
			
			// Footer Text:
			over.SetFontAndSize(m_style.BaseFont, 8);
			// OnEndPage passes no total, so the default -1 prints only the bare page number,
			// shifted 5 points left of centre instead of 30.
			if (totalPages > 0)
			{
				over.SetTextMatrix(pageSize.Width / 2 - 30, (m_style.MarginBottom - 15));
				over.ShowText(string.Format(m_sf.T("Report_PageNumber"), pageNumber, totalPages));
			}
			else
			{
				over.SetTextMatrix(pageSize.Width / 2 - 5, (m_style.MarginBottom - 15));
				over.ShowText(pageNumber.ToString());
			}

			over.SetColorFill(m_style.FooterColor);			
			over.SetFontAndSize(m_style.BaseFont, 11);
			over.SetTextMatrix(pageSize.Width - 135, (m_style.MarginBottom - 15));
			over.ShowText("www.gardezo.com");

			over.EndText();

			over.SetLineWidth(1.5f);
			over.SetColorStroke(m_style.FooterColor);
			over.MoveTo(30, m_style.MarginBottom);
			over.LineTo(pageSize.Width - 30, m_style.MarginBottom);
			over.Stroke();

			over.RestoreState();
		}
	}
}
