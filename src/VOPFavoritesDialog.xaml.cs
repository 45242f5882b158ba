/*
 * Keeps a user list of favourite VOP values with descriptions, lets the user add, delete or pick
 * one, and stores the list as VOPFavorites.xml beside the per-user settings file. On load the
 * dialog merges a language dictionary, reads the file into VOPSlotItems and mirrors each entry
 * into FavoritesListBox in the same order, so a list box index addresses the matching stored item.
 * Values are stored in percent. In the VELFACT format they are shown and entered as a derived
 * number in metres or feet, converted on the way in and out. Every add or delete rewrites the
 * whole file.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using System.IO;
using System.Configuration;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace TrackerView
{
    public partial class VOPFavoritesDialog : Window
    {
		/// <summary>
		/// The stored percent value of the picked favourite, even in VELFACT format; the caller
		/// reads it after ShowDialog returns.
		/// </summary>
		public double VOPSelected {
			get {return this.VOPValueSelected;}
			set {this.VOPValueSelected = value;}
		}

		double VOPValueSelected = 0;
		/// <summary>
		/// True selects the metre-based conversion factors, false the feet-based ones, matching the
		/// limits in onAdd.
		/// </summary>
		bool CurrentUnits = false;
		const string xml_VOPSlotItem = "VOP_Slot_Item";
		const string xml_Value = "VOP_Value";
		const string xml_Description = "VOP_Item_Description";
		/// <summary>
		/// Held index for index with FavoritesListBox.Items; add and delete change both together.
		/// </summary>
		List<VOPSlotItem> VOPSlotItems = new List<VOPSlotItem>();
		/// <summary>
		/// Copied from settings on load and compared against VOPFormatType.VELFACT to switch
		/// between showing percent and the derived value.
		/// </summary>
		int VOPFormat = 0;

		public VOPFavoritesDialog(bool UnitsInput)
        {
			CurrentUnits = UnitsInput;

            InitializeComponent();
        }

        private void DialogLoaded(object sender, RoutedEventArgs e)
        {
			ResourceDictionary langRd = new ResourceDictionary();

			int lang = Properties.Settings.Default.Language;
			// Language settings 0 to 5 pick a string dictionary; any other value falls back to the
			// default one.
			switch (lang)
			{
				case 0: langRd.Source = new Uri("..\\Resources\\StringResources.xaml", UriKind.Relative); break;
				case 1: langRd.Source = new Uri("..\\Resources\\StringResources.pl-PL.xaml", UriKind.Relative); break;
				case 2: langRd.Source = new Uri("..\\Resources\\StringResources.cs-CZ.xaml", UriKind.Relative); break;
				case 3: langRd.Source = new Uri("..\\Resources\\StringResources.sk-SK.xaml", UriKind.Relative); break;
				case 4: langRd.Source = new Uri("..\\Resources\\StringResources.de-DE.xaml", UriKind.Relative); break;
				case 5: langRd.Source = new Uri("..\\Resources\\StringResources.fr-FR.xaml", UriKind.Relative); break;
				default: langRd.Source = new Uri("..\\Resources\\StringResources.xaml", UriKind.Relative); break;
			}
			// The merged dictionary supplies the keys that the FindResource calls in this dialog
			// look up.
			this.Resources.MergedDictionaries.Add(langRd);

			VOPFormat = TrackerView.Properties.Settings.Default.VOPFormat;
			if (VOPFormat == (int)VOPFormatType.VELFACT)
				VOPFormatText.Text = (this.FindResource("V2ValueText")) as string;
			else
				VOPFormatText.Text = (this.FindResource("VOPValueText")) as string;

			if (readStoredVOPFavorites())
			{
				foreach(VOPSlotItem x in VOPSlotItems)
				{
					if (VOPFormat == (int)VOPFormatType.VELFACT)
					{
						// Converts stored percent to the displayed value; for example 66.71 % with
						// CurrentUnits set gives 66.71 * 299.792458 * 0.5 / 100, about 100, shown
						// with no decimals.
						double vOver2 = 0;
						if (CurrentUnits)
							vOver2 = x.VOPValue * 299.792458 * 0.5/100;
						else
							vOver2 = x.VOPValue * 983.57105643 * 0.5/100;
						FavoritesListBox.Items.Add(string.Format("{0:0} - {1}", vOver2, x.SlotName));

					}
					else
						FavoritesListBox.Items.Add(string.Format("{0:0.0} - {1}", x.VOPValue, x.SlotName));
				}
			}
		}

		//*******************************************************************
		// limit input text box to receive only digits 0 to 9 and decimal separators
		private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
		{
			// Any typed character other than a digit, dot or comma marks the input handled, so it
			// is not inserted.
			System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9.,]");
			e.Handled = regex.IsMatch(e.Text);
		}
		//*******************************************************************

		// Add favorite
		private void onAdd(object sender, RoutedEventArgs e)
        {
			if (ValueBox.Text.Length == 0)
			{
				if (VOPFormat == (int)VOPFormatType.VELFACT)
					MessageBox.Show((this.FindResource("VOPFavoritesFormatError2")) as string, (this.FindResource("ErrorText")) as string, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				else
					MessageBox.Show((this.FindResource("VOPFavoritesFormatError1")) as string, (this.FindResource("ErrorText")) as string, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			string decSep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
			double value;
			// Dot and comma are both mapped to the culture's separator, so "12,5" and "12.5" parse
			// alike; text with two separators, such as "1.2.3", fails and the box is cleared.
			bool isDouble = Double.TryParse(ValueBox.Text.Replace(",", decSep).Replace(".", decSep), out value);
			if (isDouble)
			{
				double VOPMax = 100.0;
				double VOPMin = 0.0;
				if (VOPFormat == (int)VOPFormatType.VELFACT)
				{
					VOPMax = CurrentUnits ? 149.896229 : 486.0;
				}

				// Both bounds are exclusive, so zero and the maximum itself are rejected. The
				// maximum is 100 for percent; in format 2 it is 149.896229 (100 %) in metres and
				// 486 in feet.
				if ((value > VOPMin) && (value < VOPMax))
				{
					VOPSlotItem newItem = new VOPSlotItem();
					if (VOPFormat == (int)VOPFormatType.VELFACT)
					{
						// Converts the entered derived value back to percent. For example, 100
						// with CurrentUnits set gives 100 * 100 / 149.896229, about 66.71.
						if (CurrentUnits)
							newItem.VOPValue = value * 100/149.896229;
						else
							newItem.VOPValue = value * 100/491.785528215;
					}
					else
						newItem.VOPValue = value;

					// Descriptions are cut to their first 99 characters.
					if (DescriptionBox.Text.Length > 99)
						newItem.SlotName = (DescriptionBox.Text).Substring(0, 99);
					else
						newItem.SlotName = DescriptionBox.Text;
					VOPSlotItems.Add(newItem);
					// The file is written before the list box is updated, so it holds the full
					// list including the new item.
					SaveVOPFavorites();
					ValueBox.Text = "";
					DescriptionBox.Text = "";

					// Uses the same display format as DialogLoaded, so the new row matches the
					// loaded ones.
					if (VOPFormat == (int)VOPFormatType.VELFACT)
					{
						double vOver2 = 0;
						if (CurrentUnits)
							vOver2 = newItem.VOPValue * 299.792458 * 0.5/100;
						else
							vOver2 = newItem.VOPValue * 983.57105643 * 0.5/100;
						FavoritesListBox.Items.Add(string.Format("{0:0} - {1}", vOver2, newItem.SlotName));
					}
					else
						FavoritesListBox.Items.Add(string.Format("{0:0.0} - {1}", newItem.VOPValue, newItem.SlotName));
				}
				else
				{
					if (VOPFormat == (int)VOPFormatType.VELFACT)
						MessageBox.Show((this.FindResource("VOPFavoritesFormatError2")) as string, (this.FindResource("ErrorText")) as string, MessageBoxButton.OK, MessageBoxImage.Exclamation);
					else
						MessageBox.Show((this.FindResource("VOPFavoritesFormatError1")) as string, (this.FindResource("ErrorText")) as string, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}

			}
			else
			{
				if (VOPFormat == (int)VOPFormatType.VELFACT)
					MessageBox.Show((this.FindResource("VOPFavoritesFormatError2")) as string, (this.FindResource("ErrorText")) as string, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				else
					MessageBox.Show((this.FindResource("VOPFavoritesFormatError1")) as string, (this.FindResource("ErrorText")) as string, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				ValueBox.Text = "";
			}
		}

		// Select item and close dialog
		private void onSelectButton(object sender, RoutedEventArgs e)
        {
			// Setting DialogResult closes the dialog and the value is stored right after. A
			// selection is needed, which onItemSelected ensures by enabling the button only while
			// one exists.
			this.DialogResult = true;
			VOPValueSelected = VOPSlotItems[FavoritesListBox.SelectedIndex].VOPValue;
		}

		// Just close dialog
		private void onCancelButton(object sender, RoutedEventArgs e)
		{
			// Also returns true, so a caller cannot tell cancel from select by the result;
			// VOPSelected keeps its earlier value, 0 unless set.
			this.DialogResult = true;
		}
		
		// Remove selected item from favorites
		private void onDeleteButton(object sender, RoutedEventArgs e)
		{
			// The stored item is removed first, while SelectedIndex still points at the row about
			// to be removed from the list box.
			VOPSlotItems.RemoveAt(FavoritesListBox.SelectedIndex);
			FavoritesListBox.Items.RemoveAt(FavoritesListBox.SelectedIndex);
			SaveVOPFavorites();
			FavoritesListBox.SelectedItem = -1;
			SelectButton.IsEnabled = false;
			DeleteButton.IsEnabled = false;
		}

		// Handle item selection event
		private void onItemSelected(object sender, RoutedEventArgs e)
		{
			// SelectedIndex is -1 when nothing is selected, which disables both buttons.
			bool hasSelection = FavoritesListBox.SelectedIndex >= 0;
			SelectButton.IsEnabled = hasSelection;
			DeleteButton.IsEnabled = hasSelection;
		}

		//*******************************************************************
		// Favorites file read/write functions 
		//*******************************************************************
		bool readStoredVOPFavorites()
		{
			// Get the full file path of the current User Applications Settings file in the current users folder.
			string configPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
			// The favourites file sits in the same folder as the per-user config file.
			string FilePath = Path.Combine(Path.GetDirectoryName(configPath), "VOPFavorites.xml");

			// A missing file leaves the list empty, and DialogLoaded then adds no rows.
			if (File.Exists(FilePath) == false)
				return false;

			FileStream fileStream;
			fileStream = File.Open(FilePath, FileMode.Open);

			XmlReaderSettings xrs = new XmlReaderSettings();

			VOPSlotItem item = new VOPSlotItem();

			using (XmlReader reader = XmlReader.Create(fileStream, xrs))
			{
				bool finish = false;
				// finish is never set, so the reader runs to the end of the file.
				while ((reader.Read())&&(finish==false))
				{
					if (reader.IsStartElement())
					{
						switch (reader.Name)
						{
							// Each slot element starts a fresh item that the following value and
							// description fill.
							case xml_VOPSlotItem:
								item = new VOPSlotItem();
								break;
							case xml_Value:
								item.VOPValue = Convert.ToDouble(reader.ReadString(), CultureInfo.InvariantCulture);
								break;
							case xml_Description:
								item.SlotName = reader.ReadString();
								// A slot is added only once its description is read, so a slot
								// without a description is not added.
								VOPSlotItems.Add(item);
								break;
							default:
								break;
						}

					}
				}

			}
			fileStream.Close();
			return true;
		}

		/// <summary>
		/// XmlWriter.Create overwrites any existing file, so each save replaces the file with every
		/// item of VOPSlotItems.
		/// </summary>
		void SaveVOPFavorites()
		{
			// Get the full file path of the current User Applications Settings file in the current users folder.
			string configPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
			string FilePath = Path.Combine(Path.GetDirectoryName(configPath), "VOPFavorites.xml");

			var xmlWriterSettings = new XmlWriterSettings();
			xmlWriterSettings.Indent = true;
			xmlWriterSettings.IndentChars = "\t";
			xmlWriterSettings.NewLineOnAttributes = true;

			XmlWriter writer = XmlWriter.Create(FilePath, xmlWriterSettings);
			writer.WriteStartDocument();

			writer.WriteStartElement("VOPFavorites");

			foreach (VOPSlotItem item in VOPSlotItems)
			{
				writer.WriteStartElement(xml_VOPSlotItem);

				writer.WriteStartElement(xml_Value);
				// The value is already a string when formatted, so it is written as its
				// invariant-culture ToString output with a dot, matching the invariant parse in
				// readStoredVOPFavorites.
				writer.WriteString(String.Format("{0:0.##}", item.VOPValue.ToString(CultureInfo.InvariantCulture)));
				writer.WriteEndElement();

				writer.WriteStartElement(xml_Description);
				writer.WriteString(item.SlotName);
				writer.WriteEndElement();

				writer.WriteEndElement();				
			}

			writer.WriteEndElement(); // VOPFavorites
			writer.WriteEndDocument();
			writer.Flush();
			writer.Close();

		}

	}

	/// <summary>
	/// One favourite: VOPValue in percent as onAdd converts it, and the description shown beside
	/// it.
	/// </summary>
	public class VOPSlotItem
    {
		public double VOPValue;
		public string SlotName;
    }
}
