// Stand-in for PdfSharp.Xps's XpsConverter: writes a PDF through PDFsharp with one blank page per
// XPS FixedPage, at its size. The page content is not drawn; this renderer is not rebuilt.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Xps.XpsModel;

namespace PdfSharp.Xps
{
    public static class XpsConverter
    {
        // docIndex picks the FixedDocument of the package
        public static void Convert(XpsDocument xpsDocument, string pdfFilename, int docIndex)
        {
            PdfDocument pdf = new PdfDocument();
            foreach (double[] size in xpsDocument.Documents[docIndex])
            {
                PdfPage page = pdf.AddPage();
                page.Width = XUnit.FromPoint(size[0] * 72 / 96);
                page.Height = XUnit.FromPoint(size[1] * 72 / 96);
            }
            pdf.Save(pdfFilename);
        }
    }
}
