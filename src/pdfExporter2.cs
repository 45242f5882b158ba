/*
 * Exports a WPF Grid as a one-page PDF. The grid is sized onto a landscape fixed page and written
 * as XPS into a memory stream. PdfSharp's XPS converter then turns that stream into a PDF file at
 * location.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using PdfSharp.Xps;
using System.Windows.Xps;
using System.IO;
using PdfSharp.Xps.XpsModel;
using System.IO.Packaging;

namespace TrackerView
{
    class pdfExporter2
    {
        public static void exportPDF(Grid layoutGrid, string location)
        {
            FixedDocument fixedDoc = new FixedDocument();
            PageContent pageContent = new PageContent();
            FixedPage fixedPage = new FixedPage();
            // The page becomes the grid's parent, so the grid must not already have another parent
            // element.
            fixedPage.Children.Add(layoutGrid);
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
            fixedPage.Width = 1122.24;
            fixedPage.Height = 793.92;
            fixedDoc.Pages.Add(pageContent);

            int margin = 24;
            Size pageSize = new Size(fixedPage.Width, fixedPage.Height);

            // A 24-unit margin on every side leaves the grid 1074.24 by 745.92 units; UpdateLayout
            // applies that size before the page is serialized.
            layoutGrid.Margin = new Thickness(margin);
            layoutGrid.Width = fixedPage.Width - (margin * 2);
            layoutGrid.Height = fixedPage.Height - (margin * 2);
            layoutGrid.UpdateLayout();

            MemoryStream stream = new MemoryStream();
            Package package = Package.Open(stream, FileMode.Create);
            System.Windows.Xps.Packaging.XpsDocument doc = new System.Windows.Xps.Packaging.XpsDocument(package);
            XpsDocumentWriter writer = System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(doc);
            writer.Write(fixedDoc);
            doc.Close();
            package.Close();

            PdfSharp.Xps.XpsModel.XpsDocument inputDocument = PdfSharp.Xps.XpsModel.XpsDocument.Open(stream);
            XpsConverter.Convert(inputDocument, location, 0);
        }
    }
}
