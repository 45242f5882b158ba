using System;
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TrackerView.Properties;
using TrackerView.ViewModels;

namespace TrackerView
{
    /// <summary>
    /// The open-documents pane beside the document tabs. Each tab holds its own view, made from
    /// the window's data templates, so a view keeps its state while another tab is shown.
    /// </summary>
    public partial class MainWindow : Window
    {
        static readonly string[] LanguageFiles = { "StringResources.xaml", "StringResources.pl-PL.xaml", "StringResources.cs-CZ.xaml",
                                                   "StringResources.sk-SK.xaml", "StringResources.de-DE.xaml", "StringResources.fr-FR.xaml" };

        private OpenDocumentsPaneViewModel openDocuments = new OpenDocumentsPaneViewModel();
        private ResourceDictionary languageDictionary;
        // Kept referenced so its timer keeps polling for a USB instrument.
        private TimerManager timerManager;

        public MainWindow()
        {
            mergeLanguageDictionary(Settings.Default.Language);
            InitializeComponent();

            documentsPane.DataContext = openDocuments;
            openDocuments.Documents.CollectionChanged += DocumentsChanged;

            addDocument(new TDRFileViewModel { Text = "Welcome", FilePath = FindResource("WelcomeText") as string });

            // Created on the UI thread: its USBDeviceChecker is a window.
            timerManager = new TimerManager();
        }

        /// <summary>
        /// Merges the string dictionary of a language (Settings.Language numbering) into the
        /// application's resources, in place of the one merged before.
        /// </summary>
        private void mergeLanguageDictionary(int language)
        {
            if (language < 0 || language >= LanguageFiles.Length)
                language = 0;
            ResourceDictionary dictionary = new ResourceDictionary();
            dictionary.Source = new Uri("..\\Resources\\" + LanguageFiles[language], UriKind.Relative);
            if (languageDictionary != null)
                Application.Current.Resources.MergedDictionaries.Remove(languageDictionary);
            Application.Current.Resources.MergedDictionaries.Add(dictionary);
            languageDictionary = dictionary;
        }

        /// <summary>
        /// Opens a .tdr as a TDRFileView document, a .sbk or .csv as an OTDRFileView document.
        /// </summary>
        public void OpenStartupFile(string path)
        {
            openDocument(path);
        }

        private void openDocument(string path)
        {
            DocumentViewModel document;
            string extension = Path.GetExtension(path);
            if (extension.Equals(".tdr"))
                document = new TDRFileViewModel();
            else if (extension.Equals(".sbk") || extension.Equals(".csv"))
                document = new OTDRFileViewModel();
            else
                return;
            document.FilePath = path;
            document.Text = Path.GetFileName(path);
            addDocument(document);
        }

        private void addDocument(DocumentViewModel document)
        {
            openDocuments.Documents.Add(document);
        }

        private DocumentViewModel activeDocument
        {
            get { return (documentsTabs.SelectedItem as TabItem)?.Tag as DocumentViewModel; }
        }

        // Keeps the tabs in step with the open documents.
        private void DocumentsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (DocumentViewModel document in e.OldItems)
                {
                    for (int i = documentsTabs.Items.Count - 1; i >= 0; i--)
                    {
                        if (((TabItem)documentsTabs.Items[i]).Tag == document)
                            documentsTabs.Items.RemoveAt(i);
                    }
                }
            }
            if (e.NewItems != null)
            {
                foreach (DocumentViewModel document in e.NewItems)
                {
                    TabItem tab = new TabItem();
                    tab.Tag = document;
                    tab.SetBinding(HeaderedContentControl.HeaderProperty, new Binding("Text") { Source = document });
                    tab.Content = new ContentControl { Content = document };
                    documentsTabs.Items.Add(tab);
                    documentsTabs.SelectedItem = tab;
                }
            }
        }
    }
}
