/*
 * Tests that CloseSelected removes only selected documents that the CanClose callback allows, sets
 * each removed one's Text to "Closed", and keeps unselected and refused documents in their order.
 */
using TrackerView.ViewModels;
using Xunit;

namespace TrackerView.Tests
{
    public class OpenDocumentsTests
    {
        [Fact]
        public void CloseSelectedClosesWhatMayClose()
        {
            OpenDocumentsPaneViewModel pane = new OpenDocumentsPaneViewModel();
            TDRFileViewModel kept = new TDRFileViewModel { Text = "a.tdr" };
            TDRFileViewModel closed = new TDRFileViewModel { Text = "b.tdr", IsSelected = true };
            OTDRFileViewModel refused = new OTDRFileViewModel { Text = "c.sbk", IsSelected = true, IsModified = true };
            pane.Documents.Add(kept);
            pane.Documents.Add(closed);
            pane.Documents.Add(refused);
            // As when the user cancels the question to save a modified document.
            pane.CanClose = document => !document.IsModified;

            pane.CloseSelected();

            // Comparing the whole sequence also checks that the remaining documents keep their
            // order, kept before refused.
            Assert.Equal(new DocumentViewModel[] { kept, refused }, pane.Documents);
            Assert.Equal("Closed", closed.Text);
            Assert.Equal("c.sbk", refused.Text);
        }
    }
}
