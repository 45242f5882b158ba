/*
 * Drives the row of secondary buttons under the top menu of a waveform viewer. setSubMenuText
 * fills in the button labels for whichever top menu is active, and getCurrentSelectedSubMenuButton
 * works out from _tdrFile's state which button should look selected. SubMenuButtonAction applies a
 * click to _tdrFile and the display. RangeSliderValueChanged handles the slider that replaces the
 * buttons under the Range menu. All of these share TopMenuSelection, SubMenuSelection,
 * RangeBarUpdate and _tdrFile, and the click handler needs SubMenuSelection to already hold a
 * button, because it restyles the previous selection.
 */
using System;
using System.IO.Ports;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TrackerView
{
    public partial class TDRFileView : UserControl
    {
        /// <summary>
        /// Starts from a default layout (buttons shown, slider hidden, columns 8–10 collapsed) and
        /// then applies the branch for the active top menu. Only the Range branch swaps the buttons
        /// for the slider.
        /// </summary>
        void setSubMenuText()
        {
            RangeSlider.Visibility = Visibility.Hidden;
            SubMenuControls.Visibility = Visibility.Visible;

            // Collapsing these columns leaves seven visible buttons. The pulse branch is the only
            // one that widens them again.
            SubColumn8.Width = new GridLength(0);
            SubColumn9.Width = new GridLength(0);
            SubColumn10.Width = new GridLength(0);

            if (TopMenuSelection == TopPulse)
            {
                Sub1.Content = "";
                Sub2.Content = "";
                Sub3.Content = "";
                Sub4.Content = "";
                Sub5.Content = "";
                Sub6.Content = "";
                Sub7.Content = "";
                Sub8.Content = "";
                Sub9.Content = "";

                // Blanking Sub1–Sub9 first means buttons beyond the file's pulse count stay empty.
                // For example, with 8 pulse widths the loop reaches i = 7, which widens SubColumn8
                // while columns 9 and 10 stay at zero width.
                for (int i = 0; i < _tdrFile.numberOfPulseWidths; i++)
                {
                    int pulse = _tdrFile.pulseValues[i];
                    if (i > 6) SubColumn8.Width = new GridLength(1, GridUnitType.Star);
                    if (i > 7) SubColumn9.Width = new GridLength(1, GridUnitType.Star);
                    if (i > 8) SubColumn10.Width = new GridLength(1, GridUnitType.Star);
                    SubMenuButtons[i].Content = string.Format("{0} ns", pulse);
                }
            }
            else if (TopMenuSelection == TopVGain)
            {
                // With zoom hidden each button names one gain. Otherwise it names two gains, where
                // the second is four times the first.
                if (HideZoomActive)
                {
                    Sub1.Content = "1x";
                    Sub2.Content = "2x";
                    Sub3.Content = "4x";
                    Sub4.Content = "8x";
                    Sub5.Content = "16x";
                    Sub6.Content = "32x";
                    Sub7.Content = "64x";
                }
                else
                {
                    Sub1.Content = "1x/4x";
                    Sub2.Content = "2x/8x";
                    Sub3.Content = "4x/16x";
                    Sub4.Content = "8x/32x";
                    Sub5.Content = "16x/64x";
                    Sub6.Content = "32x/128x";
                    Sub7.Content = "64x/256x";
                }
            }
            else if (TopMenuSelection == TopRange)
            {
                SubMenuControls.Visibility = Visibility.Hidden;
                RangeSlider.Visibility = Visibility.Visible;
            }
            else if (TopMenuSelection == TopHPos)
            {
                Sub1.Content = "";
                Sub2.Content = "";

                // A fresh Image is built on every call because a WPF element can be the content of
                // only one control at a time.
                Image imageLeft = new Image();
                imageLeft.Source = (ImageSource)this.FindResource("arrow_black_left_source");

                Image imageRight = new Image();
                imageRight.Source = (ImageSource)this.FindResource("arrow_black_right_source");

                Sub3.Content = imageLeft;
                Sub4.Content = imageRight;
                Sub5.Content = "";
                Sub6.Content = "";
            }
            else if (TopMenuSelection == TopVOP)
            {
                // Sub1–Sub3 pick the VOP display format, and each shows the resource prefix with
                // an example of that format. Sub4 and Sub5 step VOP down and up, and Sub6 and Sub7
                // open dialogs, matching how SubMenuButtonAction handles them.
                string format = this.FindResource("FormatText") as string;
                Sub1.Content = format + " V/2";
                Sub2.Content = format + " 85%";
                Sub3.Content = format + " 85.0%";

                Image imageDown = new Image();
                imageDown.Source = (ImageSource)this.FindResource("arrow_black_down_source");

                Image imageUp = new Image();
                imageUp.Source = (ImageSource)this.FindResource("arrow_black_up_source");

                Sub4.Content = imageDown;
                Sub5.Content = imageUp;
                Sub6.Content = this.FindResource("FavoritesText") as string;
                Sub7.Content = this.FindResource("STDCables") as string;
            }
        }

        /// <summary>
        /// Turns the file's current setting into a zero-based index, then returns the button at
        /// that position. Top menus without a branch here, and values not in the tables, give index
        /// 0 and so return Sub1.
        /// </summary>
        RepeatButton getCurrentSelectedSubMenuButton()
        {
            int cur = 0;

            if (TopMenuSelection == TopPulse)
            {
                cur = _tdrFile.currentPulse;
            }
            else if (TopMenuSelection == TopVGain)
            {
                // For example, vGain 16 gives cur = 3, which returns Sub4, the same button that
                // calls setVerticalGain(16) in SubMenuButtonAction. A vGain of 2 falls to the
                // default and returns Sub1.
                if (_tdrFile.vGain == 128) cur = 6;
                else if (_tdrFile.vGain == 64) cur = 5;
                else if (_tdrFile.vGain == 32) cur = 4;
                else if (_tdrFile.vGain == 16) cur = 3;
                else if (_tdrFile.vGain == 8) cur = 2;
                else if (_tdrFile.vGain == 4) cur = 1;
                else cur = 0;
            }
            else if (TopMenuSelection == TopRange)
            {
                // Smaller hGain values map to later buttons: 32 maps to Sub1 and 1 maps to Sub6.
                // Any other hGain leaves cur at 0.
                if (_tdrFile.hGain == 32) cur = 0;
                else if (_tdrFile.hGain == 16) cur = 1;
                else if (_tdrFile.hGain == 8) cur = 2;
                else if (_tdrFile.hGain == 4) cur = 3;
                else if (_tdrFile.hGain == 2) cur = 4;
                else if (_tdrFile.hGain == 1) cur = 5;
            }

            // An index above 8 or below 0 falls through to Sub1.
            if (cur == 8) return Sub9;
            else if (cur == 7) return Sub8;
            else if (cur == 6) return Sub7;
            else if (cur == 5) return Sub6;
            else if (cur == 4) return Sub5;
            else if (cur == 3) return Sub4;
            else if (cur == 2) return Sub3;
            else if (cur == 1) return Sub2;
            else return Sub1;
        }

        /// <summary>
        /// Recomputes the visible sample window around Cursor1x from the slider position, then
        /// pushes it to the sample axis, the overlay axes and the distance axis. When
        /// RangeBarUpdate is false, this single change is swallowed and the flag is set again, so
        /// the next change is applied.
        /// </summary>
        private void RangeSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (RangeBarUpdate)
            {
                SetModified();
                double value = RangeSlider.Value;
                // The slider value v maps to a window width of 131072^(v/131072) × 175 + 100. For
                // example, v = 0 gives 275 samples, v = 65536 gives about 63,457, and v = 131072
                // gives 22,937,700 before clamping.
                double range = (Math.Pow(4096 * 32, value / (4096 * 32)) * 175) + 100;  // exponential scale

                // Example: with Cursor1x = 1000 and range = 275, startX = 986.25 and endX = 1275.
                // Each end is clamped to minX or maxX on its own, so near the edges the window
                // comes out narrower than range.
                double startX = _tdrFile.Cursor1x - (range * 0.05);  // offset so cursor is left of center
                if (startX < minX) startX = minX;

                double endX = _tdrFile.Cursor1x + range;
                if (endX > maxX) endX = maxX;

                // The stored limits are truncated to int, while SampleAxis and the overlays use
                // the unrounded doubles. DistanceAxis below is computed from these int values.
                _tdrFile.xMin = (int)startX;
                _tdrFile.xMax = (int)endX;

                SampleAxis.VisibleRange = new SciChart.Data.Model.DoubleRange(startX, endX);

                // Each overlay's top axis is shifted by its own pulseEdgeOffset, so it shows the
                // same window measured from its own pulse edge.
                foreach (OverlayListItem ovItem in OverlayFiles)
                {
                    ovItem.TopXAsix.VisibleRange = new SciChart.Data.Model.DoubleRange(startX + ovItem.pulseEdgeOffset, endX + ovItem.pulseEdgeOffset);
                }

                // Distances are measured from Cursor1x, so the cursor sits at zero and the left
                // edge is slightly negative. Converting sample counts to distance scales them by
                // CurrentLightConstant and VOP.
                DistanceAxis.VisibleRange = new SciChart.Data.Model.DoubleRange(
                    (_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP,
                    (_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP);
            }
            else RangeBarUpdate = true;  // means slider set by mouse - do not update 
        }

        /// <summary>
        /// The cast of sender throws if the event comes from anything other than a RepeatButton.
        /// previousSelection is captured before SubMenuSelection is overwritten, because the
        /// highlight swap at the end needs it.
        /// </summary>
        private void SubMenuButtonAction(object sender, RoutedEventArgs e)
        {
            bool updatePulse = true;

            RepeatButton previousSelection = SubMenuSelection;

            // Clicking the already-selected button is ignored, except under HPos and VOP. There
            // the buttons are actions, and a held RepeatButton raises Click repeatedly, so each
            // repeat must run.
            if ((SubMenuSelection == (RepeatButton)sender) && (TopMenuSelection != TopHPos) && (TopMenuSelection != TopVOP)) return;

            SubMenuSelection = (RepeatButton)sender;

            if (TopMenuSelection == TopPulse)
            {
                int previousPulse = _tdrFile.currentPulse;
                // Sub n selects pulse index n−1 only when the file has at least n pulse widths,
                // and Sub1 is always accepted. A click on a blank button beyond the count sets
                // updatePulse to false, which skips the resolution adjustment and the highlight
                // change.
                if (SubMenuSelection == Sub1) _tdrFile.currentPulse = 0;
                else if (SubMenuSelection == Sub2 && _tdrFile.numberOfPulseWidths > 1) _tdrFile.currentPulse = 1;
                else if (SubMenuSelection == Sub3 && _tdrFile.numberOfPulseWidths > 2) _tdrFile.currentPulse = 2;
                else if (SubMenuSelection == Sub4 && _tdrFile.numberOfPulseWidths > 3) _tdrFile.currentPulse = 3;
                else if (SubMenuSelection == Sub5 && _tdrFile.numberOfPulseWidths > 4) _tdrFile.currentPulse = 4;
                else if (SubMenuSelection == Sub6 && _tdrFile.numberOfPulseWidths > 5) _tdrFile.currentPulse = 5;
                else if (SubMenuSelection == Sub7 && _tdrFile.numberOfPulseWidths > 6) _tdrFile.currentPulse = 6;
                else if (SubMenuSelection == Sub8 && _tdrFile.numberOfPulseWidths > 7) _tdrFile.currentPulse = 7;
                else if (SubMenuSelection == Sub9 && _tdrFile.numberOfPulseWidths > 8) _tdrFile.currentPulse = 8;
                else updatePulse = false;
                // The old index is passed in because currentPulse already holds the new one at
                // this point.
                if (updatePulse) adjustForNewResolution(SubMenuSelection, previousPulse);

                // This runs for any pulse click, even a rejected one, so auto search is switched
                // off and its label reset either way.
                if (AutoSearchActive)
                {
                    TopAutoSearch.Content = "AUTO\nSEARCH";
                    AutoSearchActive = false;
                }

                // The label, waveforms and IFD events are refreshed from currentPulse even when it
                // did not change.
                TopPulseL2.Text = string.Format("{0} ns", _tdrFile.pulseValues[_tdrFile.currentPulse]);
                UpdateWaveforms();
                AddIFDEvents();
            }
            else if (TopMenuSelection == TopVGain)
            {
                // Each button passes setVerticalGain twice the gain shown in its first label: Sub1
                // shows "1x" and passes 2, and Sub7 passes 128. This matches the vGain table in
                // getCurrentSelectedSubMenuButton. Sub8 and Sub9 have no branch here.
                if (SubMenuSelection == Sub1)
                {
                    TopVGainL2.Text = HideZoomActive ? "1x" : "1x/4x";
                    setVerticalGain(2);
                }
                else if (SubMenuSelection == Sub2)
                {
                    TopVGainL2.Text = HideZoomActive ? "2x" : "2x/8x";
                    setVerticalGain(4);
                }
                else if (SubMenuSelection == Sub3)
                {
                    TopVGainL2.Text = HideZoomActive ? "4x" : "4x/16x";
                    setVerticalGain(8);
                }
                else if (SubMenuSelection == Sub4)
                {
                    TopVGainL2.Text = HideZoomActive ? "8x" : "8x/32x";
                    setVerticalGain(16);
                }
                else if (SubMenuSelection == Sub5)
                {
                    TopVGainL2.Text = HideZoomActive ? "16x" : "16x/64x";
                    setVerticalGain(32);
                }
                else if (SubMenuSelection == Sub6)
                {
                    TopVGainL2.Text = HideZoomActive ? "32x" : "32x/128x";
                    setVerticalGain(64);
                }
                else if (SubMenuSelection == Sub7)
                {
                    TopVGainL2.Text = HideZoomActive ? "64x" : "64x/256x";
                    setVerticalGain(128);
                }
            }
            else if (TopMenuSelection == TopRange)
            {
                // Sub n passes n straight to setHorizontalRange, running from 1 for full range to
                // 6 for maximum zoom.
                if (SubMenuSelection == Sub1)
                {
                    setHorizontalRange(1);  // full range
                }
                else if (SubMenuSelection == Sub2)
                {
                    setHorizontalRange(2);
                }
                else if (SubMenuSelection == Sub3)
                {
                    setHorizontalRange(3);
                }
                else if (SubMenuSelection == Sub4)
                {
                    setHorizontalRange(4);
                }
                else if (SubMenuSelection == Sub5)
                {
                    setHorizontalRange(5);
                }
                else if (SubMenuSelection == Sub6)
                {
                    setHorizontalRange(6);  // max zoom
                }
            }
            else if (TopMenuSelection == TopHPos)
            {
                // Only the two arrow buttons act. Holding one repeats the step because of the
                // RepeatButton.
                if (SubMenuSelection == Sub3)//left
                {
                    IncrementHorizontalPosition(false);
                }
                else if (SubMenuSelection == Sub4)  // right
                {
                    IncrementHorizontalPosition(true);
                }
            }
            else if (TopMenuSelection == TopVOP)
            {
                if (SubMenuSelection == Sub1)
                {
                    // The setting is written, saved and reloaded only when the chosen format
                    // differs from the stored one.
                    if (Properties.Settings.Default.VOPFormat != (int)VOPFormatType.VELFACT) { Properties.Settings.Default.VOPFormat = (int)VOPFormatType.VELFACT; Properties.Settings.Default.Save(); Properties.Settings.Default.Reload(); }
                }
                else if (SubMenuSelection == Sub2)
                {
                    if (Properties.Settings.Default.VOPFormat != (int)VOPFormatType.PERCENTINT) { Properties.Settings.Default.VOPFormat = (int)VOPFormatType.PERCENTINT; Properties.Settings.Default.Save(); Properties.Settings.Default.Reload(); }
                }
                else if (SubMenuSelection == Sub3)
                {
                    if (Properties.Settings.Default.VOPFormat != (int)VOPFormatType.PERCENTDEC) { Properties.Settings.Default.VOPFormat = (int)VOPFormatType.PERCENTDEC; Properties.Settings.Default.Save(); Properties.Settings.Default.Reload(); }
                }
                else if (SubMenuSelection == Sub4)
                {
                    VOPDecrement();
                }
                else if (SubMenuSelection == Sub5)
                {
                    VOPIncrement();
                }
                else if (SubMenuSelection == Sub6)
                {
                    // Only a confirmed dialog with a nonzero VOPSelected is applied, so 0.0 counts
                    // as no choice and leaves VOP untouched.
                    VOPFavoritesDialog dialog = new VOPFavoritesDialog(CurrentUnits);
                    bool? result = dialog.ShowDialog();
                    if ((result == true))
                    {
                        if (dialog.VOPSelected != 0.0)
                        {
                            SetModified();
                            _tdrFile.VOP = dialog.VOPSelected;
                            int vopFormat = Properties.Settings.Default.VOPFormat;
                            // PERCENTINT rounds VOP to a whole percent and PERCENTDEC keeps one
                            // decimal. VELFACT shows half the propagation speed instead: VOP
                            // percent of the speed of light, in m/µs when CurrentUnits is true and
                            // in ft/µs otherwise. For example, VOP 66 gives 98.93, shown as "99",
                            // or 324.58 in feet, shown as "325".
                            if (vopFormat == (int)VOPFormatType.PERCENTINT)
                            {
                                TopVOP.Content = string.Format("VOP\n{0:0}%", _tdrFile.VOP);
                            }
                            else if (vopFormat == (int)VOPFormatType.PERCENTDEC)
                            {
                                TopVOP.Content = string.Format("VOP\n{0:0.#}%", _tdrFile.VOP);
                            }
                            else if (vopFormat == (int)VOPFormatType.VELFACT)
                            {
                                if (CurrentUnits)
                                    _tdrFile.vOver2 = (_tdrFile.VOP * 299.792458 * 0.5) / 100.0;
                                else
                                    _tdrFile.vOver2 = (_tdrFile.VOP * 983.57105643 * 0.5) / 100.0;

                                TopVOP.Content = string.Format("V/2\n{0:0}", _tdrFile.vOver2);
                            }

                            // Runs only when a new VOP was actually applied.
                            updateZoomLabels(true);
                        }
                    }
                }
                else if (SubMenuSelection == Sub7)
                {
                    // Same update as the favorites branch, but any confirmed result is applied
                    // without checking for 0.0.
                    STDCablesDialog dialog = new STDCablesDialog(CurrentUnits);
                    bool? result = dialog.ShowDialog();
                    if (result == true)
                    {
                        SetModified();
                        _tdrFile.VOP = dialog.VOPSelected;
                        int vopFormat = Properties.Settings.Default.VOPFormat;
                        if (vopFormat == (int)VOPFormatType.PERCENTINT)
                        {
                            TopVOP.Content = string.Format("VOP\n{0:0}%", _tdrFile.VOP);
                        }
                        else if (vopFormat == (int)VOPFormatType.PERCENTDEC)
                        {
                            TopVOP.Content = string.Format("VOP\n{0:0.#}%", _tdrFile.VOP);
                        }
                        else if (vopFormat == (int)VOPFormatType.VELFACT)
                        {
                            if (CurrentUnits)
                                _tdrFile.vOver2 = (_tdrFile.VOP * 299.792458 * 0.5) / 100.0;
                            else
                                _tdrFile.vOver2 = (_tdrFile.VOP * 983.57105643 * 0.5) / 100.0;

                            TopVOP.Content = string.Format("V/2\n{0:0}", _tdrFile.vOver2);
                        }

                        updateZoomLabels(true);
                    }
                }
            }

            // The highlight moves only for menus whose buttons are a selection. For example, after
            // clicking Sub3 under VGain, Sub3 turns dark gray (RGB 80, 80, 80) and the previous
            // button turns gray. HPos and VOP buttons are actions, and a rejected pulse click
            // leaves the old highlight in place. previousSelection must be non-null here.
            if ((TopMenuSelection != TopHPos) && (TopMenuSelection != TopVOP) && (updatePulse))
            {
                previousSelection.Background = System.Windows.Media.Brushes.Gray;
                SubMenuSelection.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
            }
        }
    }
}
