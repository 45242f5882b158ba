// Stand-in for PdfSharp.Xps's XpsDocument: reads an XPS package (a zip) only as far as the page sizes.
// Page content is not read; this renderer is not rebuilt.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace PdfSharp.Xps.XpsModel
{
    public class XpsDocument
    {
        // Width and height of each FixedPage in 1/96 inch, one list per FixedDocument.
        internal List<List<double[]>> Documents = new List<List<double[]>>();

        public static XpsDocument Open(Stream stream)
        {
            XpsDocument doc = new XpsDocument();
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                List<ZipArchiveEntry> fdocs = zip.Entries.Where(e => e.FullName.EndsWith(".fdoc")).ToList();
                foreach (ZipArchiveEntry fdoc in fdocs)
                {
                    List<double[]> pages = new List<double[]>();
                    foreach (XElement pageContent in readXml(fdoc).Descendants().Where(e => e.Name.LocalName == "PageContent"))
                    {
                        // Source is relative to the FixedDocument part
                        string name = new System.Uri(new System.Uri("http://package/" + fdoc.FullName), (string)pageContent.Attribute("Source")).AbsolutePath.TrimStart('/');
                        pages.Add(readPageSize(zip.GetEntry(name)));
                    }
                    doc.Documents.Add(pages);
                }
                // A package without FixedDocument parts: its pages in stored order
                if (fdocs.Count == 0)
                    doc.Documents.Add(zip.Entries.Where(e => e.FullName.EndsWith(".fpage")).Select(readPageSize).ToList());
            }
            return doc;
        }

        private static double[] readPageSize(ZipArchiveEntry fpage)
        {
            XElement root = readXml(fpage);
            return new double[] { (double)root.Attribute("Width"), (double)root.Attribute("Height") };
        }

        private static XElement readXml(ZipArchiveEntry entry)
        {
            using (Stream s = entry.Open())
                return XElement.Load(s);
        }
    }
}
