using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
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
            // The VOP favourites are kept beside the per-user settings file, whose folder the
            // settings make only when first saved.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath));
            mergeLanguageDictionary(Settings.Default.Language);
            InitializeComponent();

            documentsPane.DataContext = openDocuments;
            openDocuments.Documents.CollectionChanged += DocumentsChanged;
            openDocuments.CanClose = askToSave;
            updateSettingsMenu();
            // The USB checker is a window that is never shown: it must not keep the program running.
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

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
            if (extension.Equals(".tdr", StringComparison.OrdinalIgnoreCase))
                document = new TDRFileViewModel();
            else if (extension.Equals(".sbk", StringComparison.OrdinalIgnoreCase) || extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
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

        private void OnOpen(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Trace files (*.tdr;*.sbk;*.csv)|*.tdr;*.sbk;*.csv|TDR files (*.tdr)|*.tdr|OTDR files (*.sbk;*.csv)|*.sbk;*.csv";
            if (dialog.ShowDialog(this) == true)
                openDocument(dialog.FileName);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (activeDocument != null)
                save(activeDocument);
        }

        private void OnSaveAs(object sender, RoutedEventArgs e)
        {
            if (activeDocument != null)
                saveAs(activeDocument);
        }

        private void OnExportCSV(object sender, RoutedEventArgs e)
        {
            DocumentViewModel document = activeDocument;
            if (document == null || !hasTrace(document))
                return;
            // A trace with no file yet is saved first: its CSV goes next to its file.
            if ((document.FilePath == null || !File.Exists(document.FilePath)) && !saveAs(document))
                return;
            if (document is TDRFileViewModel tdr)
                tdr.vm_TDRFile.exportCSV();
            else
                ((OTDRFileViewModel)document).vm_OTDRFile.exportCSV();
        }

        /// <summary>
        /// Writes the document to its file; one with no file yet, or an OTDR trace opened from a
        /// .csv, goes through Save As. Returns false when nothing was written.
        /// </summary>
        private bool save(DocumentViewModel document)
        {
            if (!hasTrace(document))
                return false;
            string extension = document is TDRFileViewModel ? ".tdr" : ".sbk";
            if (document.FilePath == null || !File.Exists(document.FilePath) || !Path.GetExtension(document.FilePath).Equals(extension, StringComparison.OrdinalIgnoreCase))
                return saveAs(document);
            writeFile(document, document.FilePath);
            return true;
        }

        private bool saveAs(DocumentViewModel document)
        {
            if (!hasTrace(document))
                return false;
            SaveFileDialog dialog = new SaveFileDialog();
            if (document is TDRFileViewModel)
                dialog.Filter = "TDR files (*.tdr)|*.tdr";
            else
                dialog.Filter = "OTDR files (*.sbk)|*.sbk";
            if (document.FilePath != null)
                dialog.FileName = Path.GetFileNameWithoutExtension(document.FilePath);
            if (dialog.ShowDialog(this) != true)
                return false;
            writeFile(document, dialog.FileName);
            document.FilePath = dialog.FileName;
            document.Text = Path.GetFileName(dialog.FileName);
            return true;
        }

        // The welcome page, or a view that has not loaded its file, has nothing to write.
        private static bool hasTrace(DocumentViewModel document)
        {
            return (document as TDRFileViewModel)?.vm_TDRFile != null || (document as OTDRFileViewModel)?.vm_OTDRFile != null;
        }

        private void writeFile(DocumentViewModel document, string path)
        {
            if (document is TDRFileViewModel tdr)
            {
                tdr.vm_TDRFile.filepath = path;
                tdr.vm_TDRFile.saveFile();
            }
            else
            {
                ((OTDRFileViewModel)document).vm_OTDRFile.filepath = path;
                ((OTDRFileViewModel)document).vm_OTDRFile.saveFile();
            }
            document.IsModified = false;
        }

        /// <summary>
        /// Asked before a document closes: a modified one is saved, discarded or kept open.
        /// </summary>
        private bool askToSave(DocumentViewModel document)
        {
            if (!document.IsModified)
                return true;
            MessageBoxResult answer = MessageBox.Show(this, "Save the changes to " + document.Text + "?", Title,
                                                      MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
                return save(document);
            return answer == MessageBoxResult.No;
        }

        private void OnExit(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            foreach (DocumentViewModel document in openDocuments.Documents.ToList())
            {
                if (!openDocuments.Close(document))
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        private void OnUnits(object sender, RoutedEventArgs e)
        {
            Settings.Default.Units = bool.Parse((string)((MenuItem)sender).Tag);
            Settings.Default.Save();
            updateSettingsMenu();
        }

        private void OnLanguage(object sender, RoutedEventArgs e)
        {
            int language = int.Parse((string)((MenuItem)sender).Tag);
            // The views look strings up while the setting changes, so the dictionary comes first.
            mergeLanguageDictionary(language);
            Settings.Default.Language = language;
            Settings.Default.Save();
            updateSettingsMenu();
        }

        private void updateSettingsMenu()
        {
            FeetMenuItem.IsChecked = !Settings.Default.Units;
            MetresMenuItem.IsChecked = Settings.Default.Units;
            foreach (MenuItem item in LanguageMenu.Items)
                item.IsChecked = (string)item.Tag == Settings.Default.Language.ToString();
        }
    }
}
