/*
 * Central styling and factory for the iTextSharp report pages. The constructor sets margins,
 * colours and a font set chosen from the culture. The factory methods build tables, cells, phrases
 * and paragraphs by reading those public fields when they are called, so a field changed after
 * construction affects only objects built afterwards. Table factories all end in
 * CreateTable(float[]), and cells go through CreateCell and StyleCell, which keeps padding, border
 * and alignment uniform. A titled table gets a full-width title row in the white H2 font, and
 * TableHeaderStamper paints a green band behind it on the background canvas.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Gardezo.Platform;

namespace Gardezo.Report.Version2.Pdf
{
    using Image = iTextSharp.text.Image;

    public class PdfStyle
    {
        /// <summary>
        /// Runs once before the type is first used, so the font resource names passed to CreateFont
        /// in the constructor are found among this assembly's embedded resources.
        /// </summary>
        static PdfStyle()
        {
            // ensure resource assembly is registered with iTextSharp resource search
            BaseFont.AddToResourceSearch(Assembly.GetAssembly(typeof(PdfStyle)));
        }

        /// <summary>
        /// The stamper keeps no fields, so this one instance serves every titled table this style
        /// creates.
        /// </summary>
        TableHeaderStamper m_tableStamper = new TableHeaderStamper();

        /// <summary>
        /// Table event that draws a filled and outlined 20-point band behind the title row;
        /// iTextSharp calls TableLayout as it lays out the table's rows.
        /// </summary>
        public class TableHeaderStamper: IPdfPTableEvent
        {
            public void TableLayout(PdfPTable table, float[][] widths, float[] heights, int headerRows, int rowStart, PdfContentByte[] canvases)
            {
                // Drawing on the background canvas puts the band under the cell text, so the white
                // H2 title shows on it. SaveState and RestoreState keep the colour and line-width
                // changes out of later drawing.
                var cb = canvases[PdfPTable.BACKGROUNDCANVAS];
                cb.SaveState();

                // widths[0] holds the x positions of the first row's column edges, so its first
                // and last entries are the left and right table edges. heights[0] is the top of
                // the first row drawn. Example: a top of 700 gives a band from y 678 to 698, which
                // lies inside the 32.5-point title row.
                float x = widths.First().First();
                float y = heights.First() - 22;
                float w = widths.First().Last() - x;
                float h = 20;

                cb.Rectangle(x, y, w, h);
                cb.SetRgbColorFill(88, 172, 37);
                cb.Fill();

                cb.Rectangle(x, y, w, h);
                cb.SetLineWidth(0.5f);
                cb.SetRgbColorFill(0, 0, 0);
                cb.Stroke();

                cb.RestoreState();
            }
        }

        /// <summary>
        /// Margins and table border settings are fixed defaults, and only the fonts depend on the
        /// culture. The layout and report type are stored as given.
        /// </summary>
        public PdfStyle(Orientation layout, CultureInfo culture, ReportType reportType)
        {
            TestReportType = reportType;
            Layout = layout;
            Margin = 10;
            MarginTop = 80;
            MarginBottom = 50;
            TableCellPadding = 2;
            TableBorderWidth = 0.5f;

            BorderColor = BaseColor.Black;
            FooterColor = new BaseColor(0x42, 0xA6, 0x2A);

            // recursively search parent cultures for Chinese, as language may be #CN_Traditional
            bool isChinese = false;
            // Walks the culture and its parents until one is named exactly "zh", the chain reaches
            // the invariant culture, or the culture is null. A null culture, or a chain with no
            // "zh", selects the default font set. The parameter serves as the loop cursor and is
            // not read afterwards.
            for(; !isChinese && culture != null && culture != CultureInfo.InvariantCulture; culture = culture.Parent)
                isChinese = culture.Name == "zh";

            string fontRes;
            // The Chinese set varies only size and colour and uses no bold or italic styles. The
            // other set applies italic and bold at the same sizes.
            if(isChinese)
            {
                fontRes = "Gardezo.Report.Resources.msyh.ttf"; // Microsoft YaHei

                // Identity-H encoding with embedding turned on writes the needed glyphs from the
                // font file into the PDF, so text in any script the font covers renders without an
                // installed font.
                BaseFont = BaseFont.CreateFont(fontRes, BaseFont.IDENTITY_H, true);
                Header = new Font(BaseFont, 14);
                Footer = new Font(BaseFont, 14);
                H1 = new Font(BaseFont, 22);
                H2 = new Font(BaseFont, 14, Font.NORMAL, BaseColor.White);
                P = new Font(BaseFont, 12);
                I = new Font(BaseFont, 12);
                TH = new Font(BaseFont, 12);
                TD = new Font(BaseFont, 12);
                Subscript = new Font(BaseFont, 8);
                VR = new Font(BaseFont, 14, Font.NORMAL, BorderColor);
                HR = new Font(BaseFont, 22, Font.NORMAL, BorderColor);
                PassFailLarge = new Font(BaseFont, 36);
            }
            else
            {
                fontRes = "Gardezo.Report.Resources.CALIBRI.TTF";

                BaseFont = BaseFont.CreateFont(fontRes, BaseFont.IDENTITY_H, true);
                Header = new Font(BaseFont, 14, Font.ITALIC);
                Footer = new Font(BaseFont, 14, Font.ITALIC);
                H1 = new Font(BaseFont, 22, Font.BOLD);
                H2 = new Font(BaseFont, 14, Font.BOLD, BaseColor.White);
                P = new Font(BaseFont, 12);
                I = new Font(BaseFont, 12, Font.ITALIC);
                TH = new Font(BaseFont, 12, Font.BOLD);
                TD = new Font(BaseFont, 12);
                Subscript = new Font(BaseFont, 8);
                VR = new Font(BaseFont, 14, Font.BOLD, BorderColor);
                HR = new Font(BaseFont, 22, Font.BOLD, BorderColor);
                PassFailLarge = new Font(BaseFont, 36, Font.BOLD);
            }
        }

        // style properties

        public Orientation Layout;
        public float Margin;
        public float MarginTop;
        public float MarginBottom;

        public float TableCellPadding;
        public float TableBorderWidth;

        public ReportType TestReportType;

        public BaseColor BorderColor;
        public BaseColor FooterColor;

        public BaseFont BaseFont;
        public Font Header;
        public Font Footer;
        public Font H1;
        public Font H2;
        public Font TH;
        public Font TD;
        public Font P;
        public Font I;
        public Font Subscript;
        public Font VR;
        public Font HR;
        public Font PassFailLarge;

		/// <summary>
		/// Base table factory that every other CreateTable overload ends in. Styling DefaultCell
		/// gives cells added through plain AddCell the same padding, border and centring as
		/// CreateCell output. The table takes 80% of the usable width in portrait and 85% in
		/// landscape.
		/// </summary>
		public PdfPTable CreateTable(float[] relativeWidths)
		{
			PdfPTable t = new PdfPTable(relativeWidths);
            t.SplitRows = true; // don't orphan small amounts of data onto second page
            t.SplitLate = true; // don't split until the last possible moment
            t.SpacingBefore = 15;
			StyleCell(t.DefaultCell);
            t.WidthPercentage = (Layout == Orientation.Portrait) ? 80 : 85;
			return t;
		}

        public PdfPTable CreateTable(int columns)
        {
            // Builds equal relative widths; for example, 3 columns gives {1, 1, 1}, so each column
            // is a third of the table.
            float[] widths = new float[columns];
            for(int i = 0; i < columns; i++)
                widths[i] = 1.0f;
            return CreateTable(widths);
        }

        /// <summary>
        /// Untitled form of the heading-row factory; it passes a null title to the overload below.
        /// </summary>
        public PdfPTable CreateTable(object[] columns, float[] relativeWidths = null)
        {
			return CreateTable(null, columns, relativeWidths);
        }

		/// <summary>
		/// Builds an equal-width table. When the title is not blank, its first row is the title
		/// spanning all columns. No heading row is added and HeaderRows is left unset, unlike the
		/// object[] overload.
		/// </summary>
		public PdfPTable CreateTable(string title, int columns)
		{
			PdfPTable t = CreateTable(columns);

		    if(!string.IsNullOrWhiteSpace(title))
            {
                // Border 0 hides the grid on the title row. The 32.5-point fixed height holds the
                // stamper's 20-point band, which is drawn 2 points below the row top.
                t.AddCell(new PdfPCell(new Phrase(title, H2)) { Border = 0, FixedHeight = 32.5f, HorizontalAlignment = Element.ALIGN_LEFT, 
                    Colspan = columns, PaddingLeft = 10});
                t.TableEvent = m_tableStamper;
		    }
		    return t;
		}

        /// <summary>
        /// Column headings come from the columns array, and an optional title row can go above
        /// them. Explicit widths need one entry per heading, otherwise an ArgumentException is
        /// thrown; null widths give equal columns.
        /// </summary>
        public PdfPTable CreateTable(string title, object[] columns, float[] relativeWidths = null)
        {
            PdfPTable t;
            if(relativeWidths != null)
            {
                if(relativeWidths.Length != columns.Length)
                    throw new ArgumentException("Column count does not match relative width count");
                t = CreateTable(relativeWidths);
            }
            else t = CreateTable(columns.Length);

		    if(!string.IsNullOrWhiteSpace(title))
            {
                t.AddCell(new PdfPCell(new Phrase(title, H2)) { Border = 0, FixedHeight = 32.5f, HorizontalAlignment = Element.ALIGN_LEFT, 
                    Colspan = columns.Length, PaddingLeft = 10});
                t.TableEvent = m_tableStamper;
		    }

			foreach(object o in columns)
			{
				// A Phrase heading keeps its own font, and any other object becomes text in the TH
				// font. Every heading gets the light grey background.
				PdfPCell cell = CreateCell(o is Phrase ? o as Phrase : new Phrase(o.ToString(), TH));
                cell.BackgroundColor = new BaseColor(220,220,220);
                t.AddCell(cell);
            }
	        // HeaderRows counts rows from the top. In a titled table the title row is the one
	        // repeated after a page break; in an untitled table it is the heading row.
	        t.HeaderRows = 1;

			return t;
		}


        /// <summary>
        /// Wraps any content in a styled cell, choosing by runtime type. Null gives an empty cell,
        /// and an existing PdfPCell is reused. An image is scaled to fit, a nested table or phrase
        /// is wrapped, and anything else becomes text in the TD font.
        /// </summary>
        public PdfPCell CreateCell(object contents)
        {
        	PdfPCell cell;
			if(contents == null)
				cell = new PdfPCell();
			else if(contents is PdfPCell)
				cell = contents as PdfPCell;
			else if(contents is Image)
				cell = new PdfPCell(contents as Image, true);
			else if(contents is PdfPTable)
				cell = new PdfPCell(contents as PdfPTable);
			else if(contents is Phrase)
				cell = new PdfPCell(contents as Phrase);
			else
				cell = new PdfPCell(new Phrase(contents.ToString(), TD));

   			// StyleCell runs on every path, so a PdfPCell passed in has its own padding, border
   			// and alignment replaced.
   			StyleCell(cell);

			// special handling
			if(contents is PdfPTable)
				cell.Padding = 0; // allow sub-table borders to appear

			return cell;
        }

        /// <summary>
        /// Builds an italic comment cell with justified text, 3-point padding and no top padding,
        /// with a border matching the table grid.
        /// </summary>
        public PdfPCell CreateCommentCell(string comment)
        {
        	var cell = CreateCell(new Phrase(comment, I));
            cell.HorizontalAlignment = Element.ALIGN_JUSTIFIED;
            cell.VerticalAlignment = Element.ALIGN_MIDDLE;
            cell.BorderColor = BorderColor;
            cell.BorderWidth = TableBorderWidth;
            cell.Padding = 3.0f;
            cell.PaddingTop = 0.0f;
            return cell;
        }

        /// <summary>
        /// Shared look for body cells: padding and border come from the style fields, and content
        /// is centred both horizontally and vertically.
        /// </summary>
        public void StyleCell(PdfPCell cell)
        {
        	cell.Padding = TableCellPadding;
        	cell.BorderColor = BorderColor;
        	cell.BorderWidth = TableBorderWidth;
			cell.HorizontalAlignment = Element.ALIGN_CENTER;
            cell.VerticalAlignment = Element.ALIGN_MIDDLE;
        }

        /// <summary>Append a row to a table</summary>
        /// <param name="table">The table</param>
        /// <param name="cells">The cells</param>
        /// <param name="colSpans">Column spans</param>
        /// <param name="rowSpans">Row spans</param>
        public void AddTableRow(PdfPTable table, object[] cells,
            int[] colSpans = null, int[] rowSpans = null)
        {
            // The span arrays are optional, but when given they must be parallel to cells, and
            // each cell takes the span at its own index. Example: cells {a, b} with colSpans {2,
            // 1} fill three columns.
            if (colSpans != null && colSpans.Length != cells.Length)
                throw new ArgumentException("ColSpans length mismatch");
            if (rowSpans != null && rowSpans.Length != cells.Length)
                throw new ArgumentException("RowSpans length mismatch");

            for (int i = 0; i < cells.Length; ++i)
            {
                var cell = CreateCell(cells[i]);
                if (colSpans != null)
                    cell.Colspan = colSpans[i];
                if (rowSpans != null)
                    cell.Rowspan = rowSpans[i];
                table.AddCell(cell);
            }
            // CompleteRow closes the current row and pads it with default cells if the given cells
            // and spans did not fill every column. The next call then starts on a fresh row.
            table.CompleteRow();
        }

        /// <summary>Append a table row as defined by a 2D grid of cells</summary>
        /// <param name="cells">Cell contents array</param>
        /// <remarks>Null cells in rows > 0 are treated as no-row spans</remarks>
        public void AddTableRow(PdfPTable table, object[,] cells)
        {
            if(cells == null) return;

            for (int row = 0; row < cells.GetLength(0); row++)
            {
                for (int column = 0; column < cells.GetLength(1); column++)
                {
                    // row-span check
                    int rowspan = 1;
                    // Row 0 cells are always added, even when null, so every column starts with a
                    // cell. A null cell below row 0 is skipped because the nearest defined cell
                    // above it already spans over it.
                    if(cells[row,column] != null || row == 0)
                    {
                        // Counts the consecutive nulls beneath this cell as its row span. Example:
                        // a column of {a, null, null, d} gives a a rowspan of 3 and d a rowspan of
                        // 1.
                        for(int i = row + 1; i < cells.GetLength(0); i++)
                        {
                            if(cells[i, column] != null)
                                break; // cell defined
                            ++rowspan;
                        }

                        PdfPCell cell = CreateCell(cells[row,column]);
                        cell.Rowspan = rowspan;
                        table.AddCell(cell);
                    }
                } // col
                table.CompleteRow();
            } // row
        }

		public Paragraph CreateTitle(string title)
		{
			return new Paragraph(new Phrase(title, H1)) { Alignment = Element.ALIGN_CENTER }; 
		}

		/// <summary>
		/// Gives the description in the P font. When a location is given, a new line follows with
		/// the coordinates in small text, and they link to a map search for that point.
		/// </summary>
		public Phrase CreateLocationPhrase(string description, Location location)
		{
            Phrase phrase = new Phrase(description, P);
			if(location != null)
			{
				phrase.Add(Chunk.Newline);
				// N6 uses the current thread culture, so the shown coordinates may use a comma as
				// the decimal separator. The link below is formatted with the invariant culture,
				// so it always uses a dot.
				var chunk = new Chunk(String.Format("({0:N6},{1:N6})", location.Latitude, location.Longitude), Subscript);
                chunk.SetAction(new PdfAction(String.Format(CultureInfo.InvariantCulture, "http://maps.google.com/?q={0}%2C{1}", location.Latitude, location.Longitude)));
				phrase.Add(chunk);
			}
            return phrase;
		}

        public Chunk EmbedAndAnnotateImage(Image image, PdfWriter writer, string path)
        {
            // Returns an inline image chunk that carries a file-attachment annotation embedding
            // the file at path under its file name. One appearance template, sized to the image's
            // scaled size, serves the normal, pressed and rollover states.
            var imageChunk = new Chunk(image, 0, 0, true) { Font = P };

            PdfAnnotation annotation = PdfAnnotation.CreateFileAttachment(writer, null, null, null, path, Path.GetFileName(path));
        	var appearance = writer.DirectContent.CreateAppearance(image.ScaledWidth, image.ScaledHeight);
            annotation.SetAppearance(PdfAnnotation.AppearanceNormal, appearance);
            annotation.SetAppearance(PdfAnnotation.AppearanceDown, appearance);
            annotation.SetAppearance(PdfAnnotation.AppearanceRollover, appearance);

            imageChunk.SetAnnotation(annotation);
            return imageChunk;
        }

		public Phrase CreateSuperSub(string super, string sub)
		{
			// Puts the main text in the P font and, when sub is not blank, adds a second line in
			// the smaller Subscript font.
			Phrase p = new Phrase(super, P);
			if(!string.IsNullOrWhiteSpace(sub))
			{
				p.Add(Chunk.Newline);
				Chunk c = new Chunk(sub, Subscript);
				p.Add(c);
			}
			return p;
		}

		/// <summary>Create a superscript/subscript Phrase from two rows</summary>
		/// <param name="super">Superscript row (arrays must be the same length)</param>
		/// <param name="sub">Subscript row (arrays must be the same length)</param>
		public Phrase CreateSuperSub(string[] super, string[] sub)
		{
			// Starts empty and appends entries by index up to the length of the longer array,
			// skipping blank ones; each added piece ends with a new line. Example: super {"a",
			// "b"} and sub {"x"} give a, x and b on three lines.
			var phrase = new Phrase((string)null, P);
			for(int i = 0; i < Math.Max(super.Length, sub.Length); i++)
			{
				if(i < super.Length && !string.IsNullOrWhiteSpace(super[i]))
				{
					Chunk c = new Chunk(super[i], P);
					phrase.Add(c);
					phrase.Add(Chunk.Newline);
				}

				if(i < sub.Length && !string.IsNullOrWhiteSpace(sub[i]))
				{
					Chunk c = new Chunk(sub[i], Subscript);
					phrase.Add(c);
					phrase.Add(Chunk.Newline);
				}
			}
			return phrase;
		}

		public Paragraph CreateComment(string comment)
        {
            // Italic paragraph with 11.5-point leading, indented 60 points on each side. The
            // trailing new line leaves an empty line after the text.
            Paragraph paragraph = new Paragraph(11.5f) { new Phrase(comment, I), Chunk.Newline };
            paragraph.IndentationLeft = 60;
            paragraph.IndentationRight = 60;
            paragraph.SpacingBefore = 5;
            paragraph.Alignment = Element.ALIGN_LEFT;
            return paragraph;
        }
    }
}
