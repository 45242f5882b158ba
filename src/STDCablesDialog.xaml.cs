using System;
using System.Windows;
using System.Windows.Controls;

namespace TrackerView
{
    /// <summary>
    /// Interaction logic for STDCablesDialog.xaml
    /// </summary>
    public partial class STDCablesDialog : Window
    {
        /// <summary>
        /// This is the VOP percentage of the chosen cable, not the V/2 figure shown in the list.
        /// </summary>
        public double VOPSelected
        {
            get
            {
                return VOPValueSelected;
            }
            set
            {
                VOPValueSelected = value;
            }
        }
        /// <summary>
        /// This 85% default is returned when the dialog closes without a selection, because the
        /// value only changes when an item is picked.
        /// </summary>
        private double VOPValueSelected = 85.0;
        bool CurrentUnits = false;
        /*** Be wary, this is a list of the same length as the VOP array*/
        private string[] cables = { "Belden - 1151A - Series 59/U",
                                    "Belden - 1152A - Series 6",
                                    "Belden - 1186A - Series 11",
                                    "Belden - 1189A - Series 59",
                                    "Belden - 1189AP - Series 59",
                                    "Belden - 1190A - Series 6",
                                    "Belden - 1191AM - Series 6",

                                    "Belden - 1258AM - Series 6",
                                    "Belden - 1260AM - Series 6",
                                    "Belden - 1505AM - Series 59/U",
                                    "Belden - 1505F - Series 59/U",

                                    "Belden - 1523A - Series 11",
                                    "Belden - 1523AN - Series 11",
                                    "Belden - 1523AP - Series 11",
                                    "Belden - 1523R - Series 11",
                                    "Belden - 1524AM - Series 11",
                                    "Belden - 1525A - Series 11",

                                    "Belden - 1530A - Series 6",
                                    "Belden - 1530AP - Series 6",

                                    "Belden - 1531AM - Series 6",

                                    "Comm Scope - Series 11",
                                    "Comm Scope - Series 50",
                                    "Comm Scope - Series 59",
                                    "Comm Scope - Series 6",

                                    "MC2 - 500",
                                    "MC2 - 650",
                                    "MC2 - 750",

                                    "P3 - 500 - Plenum & indoor",
                                    "P3 - 500 - Aerial, buried, riser",
                                    "P3 - 565",
                                    "P3 - 625",
                                    "P3 - 700",
                                    "P3 - 750",
                                    "P3 - 840",
                                    "P3 - 875",

                                    "QR - 320",
                                    "QR - 540",
                                    "QR - 715",
                                    "QR - 860",

                                    "Times Fiber - T10 412 Series - Semi flex cable",
                                    "Times Fiber - T10 500 Series - Semi flex cable",
                                    "Times Fiber - T10 625 Series - Semi flex cable",
                                    "Times Fiber - T10 750 Series - Semi flex cable",
                                    "Times Fiber - T10 875 Series - Semi flex cable",
                                    "Times Fiber - T10 1000 Series - Semi flex cable",
                                    "Times Fiber - TX10 565 Series - Semi flex cable",
                                    "Times Fiber - TX10 700 Series - Semi flex cable",
                                    "Times Fiber - TX10 840 Series - Semi flex cable",
                                    "Times Fiber - TX10 1160 Series - Semi flex cable",
                                    "Times Fiber - T10 59 Series - Drop cable",
                                    "Times Fiber - T10 6 Series - Drop cable",
                                    "Times Fiber - T10 7 Series - Drop cable",
                                    "Times Fiber - T10 11 Series - Drop cable",
                                    "Times Fiber - T10 Headend series Drop cable",
                                    "Times Fiber - TX Flexible feeder",

                                    "Trilogy - Transline 75 Ohm - 1/2\", 5/8\", 7/8\"",
                                    "Trilogy - Transline 50 Ohm - 1/2\", 5/8\", 7/8\", 1-1/4\", 1-5/8\"",
                                    "Trilogy - Radiating 75 Ohm - 1/2\", 5/8\", 7/8\"",
                                    "Trilogy - Radiating 50 Ohm - 1/2\", 5/8\", 7/8\", 1-1/4\", 1-5/8\"",

                                    "Trilogy - Plenum 75 Ohm - 1/2\"",
                                    "Trilogy - Plenum 50 Ohm - 1/2\"",
                                    "Trilogy - Plenum 50 Ohm - 1/2\", Copper outer conductor",
                                    "Trilogy - Plenum/Radiating 50 Ohm - 1/2\"",
                                    "Trilogy - Plenum/Radiating 50 Ohm - 1/2\", Copper outer",
                                    "Trilogy - Ultra-Flex 50 Ohm - 1/2\""
                                  };
        /*** Be wary, this is a list of the same length as the cables array*/
        private double[] VOP_Cable_VOPs = { 84.0, // Belden - 1151A - Series 59/U",
                                            82.0, // Belden - 1152A - Series 6",
                                            82.0, // Belden - 1186A - Series 11",
                                            83.0, // Belden - 1189A - Series 59",
                                            83.0, // Belden - 1189AP - Series 59",
                                            83.0, // Belden - 1190A - Series 6",
                                            83.0, // Belden - 1191AM - Series 6",

                                            83.0, // Belden - 1258AM - Series 6",
                                            83.0, // Belden - 1260AM - Series 6",
                                            83.0, // Belden - 1505AM - Series 59/U",
                                            82.0, // Belden - 1505F - Series 59/U",

                                            80.0, // Belden - 1523A - Series 11",
                                            83.0, // Belden - 1523AN - Series 11",
                                            83.0, // Belden - 1523AP - Series 11",
                                            83.0, // Belden - 1523R - Series 11",
                                            83.0, // Belden - 1524AM - Series 11",
                                            83.0, // Belden - 1525A - Series 11",

                                            83.0, // Belden - 1530A - Series 6",
                                            83.0, // Belden - 1530AP - Series 6",

                                            83.0, // Belden - 1531AM - Series 6",

                                            85.0, // Comm Scope - Series 11",
                                            85.0, // Comm Scope - Series 50",
                                            85.0, // Comm Scope - Series 59",
                                            85.0, // Comm Scope - Series 6",

                                            93.0, // MC2 - 500",
                                            93.0, // MC2 - 650",
                                            93.0, // MC2 - 750",

                                            86.0, // P3 - 500 - Plenum & indoor",
                                            87.0, // P3 - 500 - Aerial, buried, riser",
                                            89.0, // P3 - 565",
                                            87.0, // P3 - 625",
                                            89.0, // P3 - 700",
                                            87.0, // P3 - 750",
                                            89.0, // P3 - 840",
                                            87.0, // P3 - 875",

                                            87.0, // QR - 320",
                                            88.0, // QR - 540",
                                            88.0, // QR - 715",
                                            88.0, // QR - 860",

                                            87.0, // Times Fiber - T10 412 Series - Semi flex cable",
                                            87.0, // Times Fiber - T10 500 Series - Semi flex cable",
                                            87.0, // Times Fiber - T10 625 Series - Semi flex cable",
                                            87.0, // Times Fiber - T10 750 Series - Semi flex cable",
                                            87.0, // Times Fiber - T10 875 Series - Semi flex cable",
                                            87.0, // Times Fiber - T10 1000 Series - Semi flex cable",
                                            89.0, // Times Fiber - TX10 565 Series - Semi flex cable",
                                            89.0, // Times Fiber - TX10 700 Series - Semi flex cable",
                                            89.0, // Times Fiber - TX10 840 Series - Semi flex cable",
                                            89.0, // Times Fiber - TX10 1160 Series - Semi flex cable",
                                            85.0, // Times Fiber - T10 59 Series - Drop cable",
                                            85.0, // Times Fiber - T10 6 Series - Drop cable",
                                            85.0, // Times Fiber - T10 7 Series - Drop cable",
                                            85.0, // Times Fiber - T10 11 Series - Drop cable",
                                            83.0, // Times Fiber - T10 Headend series Drop cable",
                                            88.0, // Times Fiber - TX Flexible feeder",

                                            93.0, // Trilogy - Transline 75 Ohm - 1/2\", 5/8\", 7/8\"",
                                            91.0, // Trilogy - Transline 50 Ohm - 1/2\", 5/8\", 7/8\", 1-1/4\", 1-5/8\"",
                                            91.0, // Trilogy - Radiating 75 Ohm - 1/2\", 5/8\", 7/8\"",
                                            91.0, // Trilogy - Radiating 50 Ohm - 1/2\", 5/8\", 7/8\", 1-1/4\", 1-5/8\"",

                                            95.0, // Trilogy - Plenum 75 Ohm - 1/2\"",
                                            94.0, // Trilogy - Plenum 50 Ohm - 1/2\"",
                                            96.0, // Trilogy - Plenum 50 Ohm - 1/2\", Copper outer conductor",
                                            93.0, // Trilogy - Plenum/Radiating 50 Ohm - 1/2\"",
                                            96.0, // Trilogy - Plenum/Radiating 50 Ohm - 1/2\", Copper outer",
                                            90.0 // Trilogy - Ultra-Flex 50 Ohm - 1/2\""
                                        };

        /// <summary>
        /// UnitsInput chooses metres (true) or feet (false), and only matters when VOPFormat is 2.
        /// </summary>
        public STDCablesDialog(bool UnitsInput)
        {
            CurrentUnits = UnitsInput;
            InitializeComponent();
            // The list text is built from the VOP table at the same index as the cable name, so
            // the ListBox order matches both arrays and SelectedIndex can be used directly as an
            // index into VOP_Cable_VOPs.
            string [] Settings_Cables = new string[cables.Length];
            for (int index = 0; index < cables.Length; index++)
            {
                // VOPFormat 2 shows each cable as half its propagation speed (V/2) instead of a
                // percentage; any other value shows the percentage.
                if (TrackerView.Properties.Settings.Default.VOPFormat == (int)VOPFormatType.VELFACT)
                {
                    double vOver2 = 0.0;
                    // 299.792458 is the speed of light in metres per microsecond and 983.57105643
                    // in feet per microsecond, so CurrentUnits true gives metres and false gives
                    // feet. For example, 85% gives 85 * 299.792458 * 0.5 / 100 = 127.4 m/us, or
                    // 418.0 ft/us.
                    if (CurrentUnits)
                        vOver2 = VOP_Cable_VOPs[index] * 299.792458 * 0.5 / 100.0;
                    else
                        vOver2 = VOP_Cable_VOPs[index] * 983.57105643 * 0.5 / 100.0;                    
                    // "{0:0}" rounds V/2 to a whole number, so the 127.4 from the example above is
                    // shown as "V/2 127".
                    Settings_Cables[index] = String.Format("V/2 {0:0} - {1}", vOver2,cables[index]);
                }
                else
                    Settings_Cables[index] = String.Format("{0}% - {1}", VOP_Cable_VOPs[index], cables[index]);
                CablesListBox.Items.Add(Settings_Cables[index]);
            }
        }

        /// <summary>
        /// Loads the string resources for the language chosen in the app settings
        /// </summary>
        private void STDCablesLoaded(object sender, RoutedEventArgs e)
        {
            // Set the language based on app settings
            ResourceDictionary resDictionary = new ResourceDictionary();
            int language = Properties.Settings.Default.Language;
            // Language 0 and any value not listed here fall back to the default resource file.
            switch (language)
            {
                case 0:
                default:
                    resDictionary.Source = new Uri(@"..\Resources\StringResources.xaml", UriKind.Relative);
                    break;
                case 1:
                    resDictionary.Source = new Uri(@"..\Resources\StringResources.pl-PL.xaml", UriKind.Relative);
                    break;
                case 2:
                    resDictionary.Source = new Uri(@"..\Resources\StringResources.cs-CZ.xaml", UriKind.Relative);
                    break;
                case 3:
                    resDictionary.Source = new Uri(@"..\Resources\StringResources.sk-SK.xaml", UriKind.Relative);
                    break;
                case 4:
                    resDictionary.Source = new Uri(@"..\Resources\StringResources.de-DE.xaml", UriKind.Relative);
                    break;
                case 5:
                    resDictionary.Source = new Uri(@"..\Resources\StringResources.fr-FR.xaml", UriKind.Relative);
                    break;
            }
            // The dictionary is merged into this window's resources only, so localized strings
            // take effect for this dialog alone.
            Resources.MergedDictionaries.Add(resDictionary);
        }
        private void onItemSelected(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared; returning here keeps the -1 from
            // being used as an array index.
            if (CablesListBox.SelectedIndex < 0)
                return;
            // OK stays disabled until a real cable is picked, so a true DialogResult always comes
            // with a VOP taken from the table.
            OKButton.IsEnabled = true;
            VOPValueSelected = VOP_Cable_VOPs[CablesListBox.SelectedIndex];
        }
        private void onOKButton(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal dialog, and the caller then reads VOPSelected.
            DialogResult = true;
        }
    }
}
