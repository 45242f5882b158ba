/*
 * Moves the three measurement cursors, reads out distances and dB return loss, rescales the view
 * when a pulse button changes the sampling resolution, and steps the velocity of propagation for
 * the TDR waveform view. The mouse handlers turn a pointer position into a sample index and then
 * either move the selected cursor or pan the selected overlay. Each path ends in updateZoomLabels,
 * which turns cursor spacing into distance using VOP and the light constants, and calls dBRLCursor
 * for cursors 2 and 3. dBRLCursor reads pulsePeak and _tdrFile.baseLine, so
 * FindBaseLineValueAndPeak must have run first. adjustForNewResolution rescales the window and the
 * cursor spacing, then calls setnSecResolution before it refreshes the labels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Xml.Serialization;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;
using TrackerView.Properties;

namespace TrackerView
{
	public partial class TDRFileView : UserControl
	{
		/// <summary>
		/// Distances are measured from cursor 1, so its label is always zero. With all set, or with
		/// cursor 1 selected, everything is recomputed: the distance axis and the distance and dB
		/// labels of both other cursors. Otherwise only the selected cursor's own labels change,
		/// because the reference point has not moved.
		/// </summary>
		public void updateZoomLabels(bool all)
		{
			string distance2, distance3;
			if (all || _tdrFile.SelectedCusor == 1)
			{
				// The distance axis has its zero at cursor 1, so samples to its left show negative
				// distances. Example: xMin 1000 and Cursor1x 1200 give a left edge of -200 ×
				// CurrentLightConstant × VOP.
				double visMin = (_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP,
					   visMax = (_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP;

				DistanceAxis.VisibleRange = new DoubleRange(visMin, visMax);

				// CurrentUnits false means feet and true means metres. Each branch uses its own
				// constant here instead of CurrentLightConstant.
				if (!CurrentUnits)
				{
					Zoom1DistanceLabel.Text = "0ft";
					distance2 = string.Format("{0:0.##}ft", LightConstantFeet *
						_tdrFile.VOP * (_tdrFile.Cursor2x - _tdrFile.Cursor1x));
					distance3 = string.Format("{0:0.##}ft", LightConstantFeet *
						_tdrFile.VOP * (_tdrFile.Cursor3x - _tdrFile.Cursor1x));
				}
				else
				{
					distance2 = string.Format("{0:0.##}m", LightConstantMeters *
						_tdrFile.VOP * (_tdrFile.Cursor2x - _tdrFile.Cursor1x));
					distance3 = string.Format("{0:0.##}m", LightConstantMeters *
						_tdrFile.VOP * (_tdrFile.Cursor3x - _tdrFile.Cursor1x));
					Zoom1DistanceLabel.Text = "0m";
				}

				// The minimized copies mirror the full labels, so both panels show the same
				// values.
				Zoom1Distance_Minimized.Text = Zoom1DistanceLabel.Text;
				Zoom2Distance_Minimized.Text = distance2;
				Zoom3Distance_Minimized.Text = distance3;
				Zoom2DistanceLabel.Text = distance2;
				Zoom3DistanceLabel.Text = distance3;

				string db2, db3;

				// dBRLCursor also repositions the dB reference lines when they are active, so this
				// call has a visible side effect besides the text.
				db2 = string.Format("{0:0.#}dB", dBRLCursor(_tdrFile.Cursor2x, 2));
				db3 = string.Format("{0:0.#}dB", dBRLCursor(_tdrFile.Cursor3x, 3));
				Zoom2dBLabel.Text = db2;
				Zoom2dB_Minimized.Text = db2;
				Zoom3dBLabel.Text = db3;
				Zoom3dB_Minimized.Text = db3;
			}

			else if (_tdrFile.SelectedCusor == 2)
			{
				// Only cursor 2 moved, so the distance axis and the cursor 3 labels are left as
				// they are.
				if (!CurrentUnits)
					distance2 = string.Format("{0:0.##}ft", LightConstantFeet *
						_tdrFile.VOP * (_tdrFile.Cursor2x - _tdrFile.Cursor1x));
				else
					distance2 = string.Format("{0:0.##}m", LightConstantMeters *
						_tdrFile.VOP * (_tdrFile.Cursor2x - _tdrFile.Cursor1x));

				Zoom2Distance_Minimized.Text = distance2;
				Zoom2DistanceLabel.Text = distance2;

				string db2;

				db2 = string.Format("{0:0.#}dB", dBRLCursor(_tdrFile.Cursor2x, 2));
				Zoom2dBLabel.Text = db2;
				Zoom2dB_Minimized.Text = db2;
			}
			else if (_tdrFile.SelectedCusor == 3)
			{
				if (!CurrentUnits)
					distance3 = string.Format("{0:0.##}ft", LightConstantFeet *
						_tdrFile.VOP * (_tdrFile.Cursor3x - _tdrFile.Cursor1x));
				else
					distance3 = string.Format("{0:0.##}m", LightConstantMeters *
						_tdrFile.VOP * (_tdrFile.Cursor3x - _tdrFile.Cursor1x));

				Zoom3Distance_Minimized.Text = distance3;
				Zoom3DistanceLabel.Text = distance3;

				string db3;

				db3 = string.Format("{0:0.#}dB", dBRLCursor(_tdrFile.Cursor3x, 3));
				Zoom3dBLabel.Text = db3;
				Zoom3dB_Minimized.Text = db3;
			}
		}
		/// <summary>
		/// Scans a window that starts at the cursor. Each sample is measured against the sample at
		/// the start, and the method tracks the largest rise and the largest fall. The larger of
		/// the two becomes the reflection, which dBLookUp converts against pulsePeak. When the
		/// reference lines are on, it also draws a horizontal line from the start to the extreme
		/// sample.
		/// </summary>
		private double dBRLCursor(int startLocation, int cursor)
		{
			int largestDeviation, rise,
				maxRiseLocation = 0, maxRise = 0,
				fall,
				maxFallLocation = 0, maxFall = 0;
			bool riseIsLarger = false;

			// Window length depends on the pulse, so currentPulse must stay between 0 and 8.
			int[] minSearchSize = new int[9] { 50, 50, 100, 100, 200, 400, 500, 500, 500 };

			// Clamps the start so the window ends at maxX. Example: maxX 8000, window 200 and
			// start 7900 give a start of 7800, and the scan covers 7800 to 7999.
			if (startLocation > maxX - minSearchSize[_tdrFile.currentPulse])
				startLocation = maxX - minSearchSize[_tdrFile.currentPulse];

			for (int i = startLocation; i < startLocation + minSearchSize[_tdrFile.currentPulse]; i++)
			{
				// A sample equal to the start sample counts as a rise of 0. It can never beat the
				// initial maxRise of 0, so it records no location.
				if (_tdrFile.waveformSamples[_tdrFile.currentPulse, i] >= _tdrFile.waveformSamples[_tdrFile.currentPulse, startLocation])
				{
					rise = _tdrFile.waveformSamples[_tdrFile.currentPulse, i] -
						_tdrFile.waveformSamples[_tdrFile.currentPulse, startLocation];
					if (rise > maxRise)
					{
						maxRiseLocation = i;
						maxRise = rise;
					}
				}
				else if (_tdrFile.waveformSamples[_tdrFile.currentPulse, i] <
					_tdrFile.waveformSamples[_tdrFile.currentPulse, startLocation])
				{
					fall = _tdrFile.waveformSamples[_tdrFile.currentPulse, startLocation] -
						_tdrFile.waveformSamples[_tdrFile.currentPulse, i];
					if (fall > maxFall)
					{
						maxFallLocation = i;
						maxFall = fall;
					}
				}
			}

			// Ties go to the rise. A flat window gives a deviation of 0, which dBLookUp treats as
			// 1.
			if (maxRise >= maxFall)
				riseIsLarger = true;
			else
				riseIsLarger = false;

			if (riseIsLarger)
			{
				largestDeviation = maxRise;
				if (dBRefLinesActive)
				{
					if (cursor == 2)
					{
						// The reference line is drawn at the height of the extreme sample minus
						// the baseline. It spans from the clamped start to that sample, and the
						// main and zoom charts get matching copies.
						Cursor2_dB.X1 = startLocation; Cursor2_dB.X2 = maxRiseLocation;
						Cursor2_dB.Y1 = _tdrFile.waveformSamples[_tdrFile.currentPulse, maxRiseLocation] - _tdrFile.baseLine; Cursor2_dB.Y2 = Cursor2_dB.Y1;

						ZoomCursor2_dB.X1 = startLocation; ZoomCursor2_dB.X2 = maxRiseLocation;
						ZoomCursor2_dB.Y1 = _tdrFile.waveformSamples[_tdrFile.currentPulse, maxRiseLocation] - _tdrFile.baseLine; ZoomCursor2_dB.Y2 = ZoomCursor2_dB.Y1;
					}
					else if (cursor == 3)
					{
						Cursor3_dB.X1 = startLocation; Cursor3_dB.X2 = maxRiseLocation;
						Cursor3_dB.Y1 = _tdrFile.waveformSamples[_tdrFile.currentPulse, maxRiseLocation] - _tdrFile.baseLine; Cursor3_dB.Y2 = Cursor3_dB.Y1;

						ZoomCursor3_dB.X1 = startLocation; ZoomCursor3_dB.X2 = maxRiseLocation;
						ZoomCursor3_dB.Y1 = _tdrFile.waveformSamples[_tdrFile.currentPulse, maxRiseLocation] - _tdrFile.baseLine; ZoomCursor3_dB.Y2 = ZoomCursor3_dB.Y1;
					}
				}
			}
			else
			{
				largestDeviation = maxFall;
				if (dBRefLinesActive)
				{
					if (cursor == 2)
					{
						Cursor2_dB.X1 = startLocation; Cursor2_dB.X2 = maxFallLocation;
						Cursor2_dB.Y1 = _tdrFile.waveformSamples[_tdrFile.currentPulse, maxFallLocation] - _tdrFile.baseLine; Cursor2_dB.Y2 = Cursor2_dB.Y1;

						ZoomCursor2_dB.X1 = startLocation; ZoomCursor2_dB.X2 = maxFallLocation;
						ZoomCursor2_dB.Y1 = _tdrFile.waveformSamples[_tdrFile.currentPulse, maxFallLocation] - _tdrFile.baseLine; ZoomCursor2_dB.Y2 = ZoomCursor2_dB.Y1;
					}
					else if (cursor == 3)
					{
						Cursor3_dB.X1 = startLocation; Cursor3_dB.X2 = maxFallLocation;
						Cursor3_dB.Y1 = _tdrFile.waveformSamples[_tdrFile.currentPulse, maxFallLocation] - _tdrFile.baseLine; Cursor3_dB.Y2 = Cursor3_dB.Y1;

						ZoomCursor3_dB.X1 = startLocation; ZoomCursor3_dB.X2 = maxFallLocation;
						ZoomCursor3_dB.Y1 = _tdrFile.waveformSamples[_tdrFile.currentPulse, maxFallLocation] - _tdrFile.baseLine; ZoomCursor3_dB.Y2 = ZoomCursor3_dB.Y1;
					}
				}
			}

			// pulsePeak is the incident pulse height set by FindBaseLineValueAndPeak.
			return dBLookUp(pulsePeak, largestDeviation);
		}
		/// <summary>
		/// Returns 20·log10(Vo/Vr). Example: Vo 1000 and Vr 100 give 20 dB.
		/// </summary>
		private double dBLookUp(int Vo, int Vr)
		{
			// Guards against division by zero when no deviation was found.
			if (Vr == 0)
				Vr = 1;
			double l10;
			l10 = 20 * Math.Log10((double)Vo / Vr);

			// A reflection larger than the peak, or a Vo of 0 that gives negative infinity,
			// returns 0 dB instead of a negative value.
			if (l10 >= 0)
				return l10;
			else
				return 0;
		}
		/// <summary>
		/// Stores the resolution and derives the per-sample distance constants that every distance
		/// label and the distance axis multiply by.
		/// </summary>
		public void setnSecResolution(double resolution)
		{
			_tdrFile.nSecResolution = resolution;

			// The constant is halved because the reflection travels out and back. The division by
			// 100 lets the percentage VOP be used directly as a multiplier.
			LightConstantFeet = LightSpeed * _tdrFile.nSecResolution / 2 / 100;
			LightConstantMeters = LightConstantFeet * 0.3048;

			// Picks the constant that matches CurrentUnits at the moment of the call.
			if (!CurrentUnits)
			{
				CurrentLightConstant = LightConstantFeet;
			}
			else
			{
				CurrentLightConstant = LightConstantMeters;
			}
		}
		/// <summary>
		/// Maps the pressed pulse button to a target resolution for the instrument type. If that
		/// differs from the current one, the visible width and cursor spacing are scaled by the
		/// ratio. The window and cursor 1 are shifted by the change in pulse left edge between the
		/// new and previous pulse.
		/// </summary>
		private void adjustForNewResolution(RepeatButton buttonPressed, int previousPulse)
		{
			// For instrument types not handled below, the target stays 0.5, the edge stays
			// Pulse_Left_Edge[0] and the offset stays 0.
			int edge_location = _tdrFile.Pulse_Left_Edge[0], x_vis_range = _tdrFile.xMax - _tdrFile.xMin,
				edgeShift = 0, pulseEdgeOffset = 0;
			double cursor2Spacing = _tdrFile.Cursor2x - _tdrFile.Cursor1x,
				cursor3Spacing = _tdrFile.Cursor3x - _tdrFile.Cursor1x,
				currentNsecResolution = _tdrFile.nSecResolution,
				resolutionDesired = 0.5,			// the desired resolution will be tested against the current resolution to determine if the display needs to be changed
				scaleFactor = 1.0;					// the ratio of the new resolution to the old - used to adjust certain features such as zoom window size and zoom/pan cursors

			// Buttons outside these groups leave edge_location at the pulse 0 edge.
			if (_tdrFile.InstrumentType == (int)TDRFile.InstrumentTypeEnum.InstrumentType_TeleTracker || _tdrFile.InstrumentType == (int)TDRFile.InstrumentTypeEnum.InstrumentType_TeleTrackerPro)
			{
				pulseEdgeOffset = _tdrFile.Pulse_Left_Edge[previousPulse];

				if (buttonPressed == Sub1 || buttonPressed == Sub2)
				{
					edge_location = _tdrFile.Pulse_Left_Edge[_tdrFile.currentPulse];
					resolutionDesired = 0.5;
				}
				else if (buttonPressed == Sub3 || buttonPressed == Sub4)
				{
					edge_location = _tdrFile.Pulse_Left_Edge[_tdrFile.currentPulse];
					resolutionDesired = 1.0;
				}
				else if (buttonPressed == Sub5 || buttonPressed == Sub6)
				{
					edge_location = _tdrFile.Pulse_Left_Edge[_tdrFile.currentPulse];
					resolutionDesired = 2.0;
				}
			}
			else if (_tdrFile.InstrumentType == (int)TDRFile.InstrumentTypeEnum.InstrumentType_Pro_V3)
			{
				// Same idea with a different grouping of buttons into the three resolutions.
				pulseEdgeOffset = _tdrFile.Pulse_Left_Edge[previousPulse];

				if (buttonPressed == Sub1 || buttonPressed == Sub2 || buttonPressed == Sub3 || buttonPressed == Sub4)
				{
					edge_location = _tdrFile.Pulse_Left_Edge[_tdrFile.currentPulse];
					resolutionDesired = 0.5;
				}
				else if (buttonPressed == Sub5 || buttonPressed == Sub6 || buttonPressed == Sub7)
				{
					edge_location = _tdrFile.Pulse_Left_Edge[_tdrFile.currentPulse];
					resolutionDesired = 1.0;
				}
				else if (buttonPressed == Sub8 || buttonPressed == Sub9)
				{
					edge_location = _tdrFile.Pulse_Left_Edge[_tdrFile.currentPulse];
					resolutionDesired = 2.0;
				}
			}

			// An exact comparison works because both values come only from the literals 0.5, 1.0
			// and 2.0.
			if (currentNsecResolution != resolutionDesired)
			{
				// A coarser resolution means each sample covers more time, so fewer samples span
				// the same stretch of cable. Example: going from 0.5 to 2.0 gives a scale of 4, so
				// a width of 2000 becomes 500 and a spacing of 400 becomes 100.
				if (resolutionDesired > currentNsecResolution)
				{
					scaleFactor = resolutionDesired / currentNsecResolution;
					x_vis_range = (int)(x_vis_range / scaleFactor);
					cursor2Spacing /= scaleFactor;
					cursor3Spacing /= scaleFactor;
				}
				else
				{
					scaleFactor = currentNsecResolution / resolutionDesired;
					x_vis_range = (int)(x_vis_range * scaleFactor);
					cursor2Spacing *= scaleFactor;
					cursor3Spacing *= scaleFactor;
				}

				// Keeps the pulse edge at the same screen position. Example: a previous edge of
				// 1700 and a new edge of 1750 give a shift of 50.
				edgeShift = edge_location - pulseEdgeOffset;

				_tdrFile.xMin += edgeShift;
				_tdrFile.xMax = _tdrFile.xMin + x_vis_range;

				SampleAxis.VisibleRange = new DoubleRange(_tdrFile.xMin, _tdrFile.xMax);

				RangeBarUpdate = false;

				// The slider is logarithmic in (width − 100)/175.
				// Example: a width of 275 gives a quotient of 1, log 0, slider 0. When the
				// quotient is 0 the log is −∞, so the slider goes to Minimum.
				double logWidth = (Math.Log(Math.Max(0, _tdrFile.xMax - _tdrFile.xMin - 100) / 175.0) / (Math.Log(131072)) * 65536 * 2);

				// A width of 100 or less gives log 0, which is negative infinity. Example: a width
				// of 1100 gives a quotient of about 5.714, ln of about 1.743, divided by 11.78 and
				// times 131072, so roughly 19388.
				if (double.IsNegativeInfinity(logWidth))
					RangeSlider.Value = RangeSlider.Minimum;
				else if (double.IsInfinity(logWidth))
					RangeSlider.Value = RangeSlider.Maximum;
				else
					RangeSlider.Value = logWidth;

				// Only cursor 1 is shifted by the edge. Cursors 2 and 3 are rebuilt from the
				// rescaled spacing and truncated to whole samples.
				_tdrFile.Cursor1x += edgeShift;
				_tdrFile.Cursor2x = _tdrFile.Cursor1x + (int)cursor2Spacing;
				_tdrFile.Cursor3x = _tdrFile.Cursor1x + (int)cursor3Spacing;

				Cursor1.X1 = _tdrFile.Cursor1x;
				Cursor2.X1 = _tdrFile.Cursor2x;
				Cursor3.X1 = _tdrFile.Cursor3x;

				// Must come before updateZoomLabels, so that distances use the new constant.
				setnSecResolution(resolutionDesired);

				setZoomWaveformRanges();
				updateZoomLabels(true);
				DistanceAxis.VisibleRange = new DoubleRange((_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP,
					(_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP);

				UpdateAllOverlayPositions_X();
			}
		}
		/// <summary>
		/// Takes sample 0 as the baseline and finds the first sample between 1600 and 1999 that is
		/// more than 50 above it. The result is 0 if no sample qualifies.
		/// </summary>
		private void FindPulseStartPosition(int pulse)
		{
			int baseline = _tdrFile.waveformSamples[pulse, 0], edgePosition = 0;

			for (int i = 1600; i < 2000; i++)
			{
				if (_tdrFile.waveformSamples[pulse, i] > (baseline + 50))
				{
					edgePosition = i;
					break;
				}
			}

			// Only the three named profiles store a result; any other pulse index discards it.
			if (pulse == PulseProfile.NAR)
				Pulse_Left_Edge_at05nsres = edgePosition;
			else if (pulse == PulseProfile.MED)
				Pulse_Left_Edge_at1nsres = edgePosition;
			else if (pulse == PulseProfile.WIDE)
				Pulse_Left_Edge_at2nsres = edgePosition;
		}
		/// <summary>
		/// Computes the baseline and the height of the pulse above it, which dBRLCursor needs.
		/// </summary>
		private void FindBaseLineValueAndPeak()
		{
			//The following algorithm determines the highest value of the reflection coefficient and the typicall level of the base
			int sampleBaseSum = 0, localPulseMax = 0, baseLineAve = 0;

			for (int k = 1500; k < 1650; k++)
			{
				sampleBaseSum = sampleBaseSum + _tdrFile.waveformSamples[_tdrFile.currentPulse, k];
			}
			// Integer division truncates the mean of the 150 samples from 1500 to 1649.
			baseLineAve = sampleBaseSum / 150;

			// The maximum starts at 0, so a waveform that is entirely negative gives a peak of 0.
			for (int k = 1500; k < 5000; k++)
			{
				if (_tdrFile.waveformSamples[_tdrFile.currentPulse, k] > localPulseMax) localPulseMax = _tdrFile.waveformSamples[_tdrFile.currentPulse, k];
			}

			pulsePeak = localPulseMax - baseLineAve;
			_tdrFile.baseLine = baseLineAve;
		}
		/// <summary>
		/// Only steps while VOP is above 1. Every branch marks the file modified and refreshes all
		/// labels, because every distance depends on VOP.
		/// </summary>
		private void VOPDecrement()
		{
			if (_tdrFile.VOP > 1)
			{
				SetModified();

				int vopDisplay = Settings.Default.VOPFormat;

				// Percentage formats step VOP directly and differ only in how many decimals are
				// shown.
				if (vopDisplay == (int)VOPFormatType.PERCENTINT)
				{
					_tdrFile.VOP -= VOPincrementer;
					TopVOP.Content = string.Format("VOP\n{0:0}%", _tdrFile.VOP);
				}
				else if (vopDisplay == (int)VOPFormatType.PERCENTDEC)
				{
					_tdrFile.VOP -= VOPincrementer;
					TopVOP.Content = string.Format("VOP\n{0:0.#}%", _tdrFile.VOP);
				}
				else if (vopDisplay == (int)VOPFormatType.VELFACT)
				{
					// In velocity mode the step applies to vOver2 and VOP is derived from it.
					// Example: vOver2 of 100 in metres gives VOP = 10000 / 149.896229, about 66.7.
					_tdrFile.vOver2 -= VOPincrementer;

					if (CurrentUnits)
						_tdrFile.VOP = (_tdrFile.vOver2 * 100) / 149.896229;
					else
						_tdrFile.VOP = (_tdrFile.vOver2 * 100) / 491.785528215;

					TopVOP.Content = String.Format("V/2\n{0:0}", _tdrFile.vOver2);
				}

				updateZoomLabels(true);
			}
		}
		private void VOPIncrement()
		{
			// Mirror of VOPDecrement with an upper guard of 99.
			if (_tdrFile.VOP < 99)
			{
				SetModified();

				int vopDisplay = Settings.Default.VOPFormat;

				if (vopDisplay == (int)VOPFormatType.PERCENTINT)
				{
					_tdrFile.VOP += VOPincrementer;
					TopVOP.Content = string.Format("VOP\n{0:0}%", _tdrFile.VOP);
				}
				else if (vopDisplay == (int)VOPFormatType.PERCENTDEC)
				{
					_tdrFile.VOP += VOPincrementer;
					TopVOP.Content = string.Format("VOP\n{0:0.#}%", _tdrFile.VOP);
				}
				else if (vopDisplay == (int)VOPFormatType.VELFACT)
				{
					_tdrFile.vOver2 += VOPincrementer;

					if (CurrentUnits)
						_tdrFile.VOP = (_tdrFile.vOver2 * 100) / 149.896229;
					else
						_tdrFile.VOP = (_tdrFile.vOver2 * 100) / 491.785528215;

					TopVOP.Content = String.Format("V/2\n{0:0}", _tdrFile.vOver2);
				}

				updateZoomLabels(true);
			}
		}
		/// <summary>
		/// While this flag is set, the mouse handlers neither pan nor move cursors.
		/// </summary>
		private void MovingRefStarted(object sender, EventArgs e)
		{
			movingRefereneLine = true;
		}
		private void MovingRefEnded(object sender, EventArgs e)
		{
			movingRefereneLine = false;
		}
		/// <summary>
		/// In pan mode, records the data x of the press as the starting point for incremental
		/// panning. Dragging is flagged in every mode.
		/// </summary>
		private void TopWaveform_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (PanActive && !movingRefereneLine)
			{
				Point mousePosition = e.GetPosition(TopWaveform);

				// Converts to the modifier surface, so GetDataValue maps the pixel relative to the
				// plot area.
				mousePosition = TopWaveform.RootGrid.TranslatePoint(mousePosition, TopWaveform.ModifierSurface);

				var xCoord = TopWaveform.XAxes[0].GetDataValue(mousePosition.X);

				PanReference = (double)xCoord;
			}

			// Set even in pan mode, because the move handler checks only this flag before it pans.
			_isDragging = true;
		}
		private void TopWaveform_OnMouseMoving(object sender, MouseEventArgs e)
		{
			if (_isDragging)
			{
				Point mousePosition = e.GetPosition(TopWaveform);

				mousePosition = TopWaveform.RootGrid.TranslatePoint(mousePosition, TopWaveform.ModifierSurface);

				var xCoord = TopWaveform.XAxes[0].GetDataValue(mousePosition.X);

				if (PanActive && !movingRefereneLine)
				{
					// Panning is incremental. Example: a reference of 1000 and a pointer now at
					// 1010 lower the overlay offset by 10, and the reference moves to 1010 so the
					// next step counts only new movement.
					OverlayFiles[OverlayIndex].pulseEdgeOffset += (int)(PanReference - (double)xCoord);
					UpdateOverlayPosition_X(OverlayFiles[OverlayIndex]);
					PanReference = (double)xCoord;
				}
				else if (!movingRefereneLine)
				{
					switch (_tdrFile.SelectedCusor)
					{
						case 1:
							// Cursor 1 gets a zoom window of ±100 samples and the other cursors
							// ±150. Overlays use the same window shifted by their own offset.
							_tdrFile.Cursor1x = (int)(double)xCoord;
							Cursor1.X1 = xCoord;
							Cursor1.X2 = xCoord;

							SampleAxisZoom1.VisibleRange = new DoubleRange(_tdrFile.Cursor1x - 100,
								_tdrFile.Cursor1x + 100);

							foreach (var overlayFile in OverlayFiles)
							{
								overlayFile.Zoom1XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor1x - 100 + overlayFile.pulseEdgeOffset,
									_tdrFile.Cursor1x + 100 + overlayFile.pulseEdgeOffset);
							}

							// Cursor 1 requests a full refresh because the other distances are
							// relative to it.
							updateZoomLabels(true);
							break;
						case 2:
							_tdrFile.Cursor2x = (int)(double)xCoord;
							Cursor2.X1 = xCoord;
							Cursor2.X2 = xCoord;

							SampleAxisZoom2.VisibleRange = new DoubleRange(_tdrFile.Cursor2x - 150,
								_tdrFile.Cursor2x + 150);

							foreach (var overlayFile in OverlayFiles)
							{
								overlayFile.Zoom2XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor2x - 150 + overlayFile.pulseEdgeOffset,
									_tdrFile.Cursor2x + 150 + overlayFile.pulseEdgeOffset);
							}

							updateZoomLabels(false);
							break;
						case 3:
							_tdrFile.Cursor3x = (int)(double)xCoord;
							Cursor3.X1 = xCoord;
							Cursor3.X2 = xCoord;

							SampleAxisZoom3.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150,
								_tdrFile.Cursor3x + 150);

							foreach (var overlayFile in OverlayFiles)
							{
								overlayFile.Zoom3XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150 + overlayFile.pulseEdgeOffset,
									_tdrFile.Cursor3x + 150 + overlayFile.pulseEdgeOffset);
							}

							updateZoomLabels(false);
							break;
					}
				}
			}
		}
		/// <summary>
		/// Repeats the final move at release. Unlike the move handler, this does not depend on
		/// _isDragging, and it marks the file modified.
		/// </summary>
		private void TopWaveform_OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (PanActive && !movingRefereneLine)
			{
				Point mousePosition = e.GetPosition(TopWaveform);

				mousePosition = TopWaveform.RootGrid.TranslatePoint(mousePosition, TopWaveform.ModifierSurface);

				var xCoord = TopWaveform.XAxes[0].GetDataValue(mousePosition.X);

				OverlayFiles[OverlayIndex].pulseEdgeOffset += (int)(PanReference - (double)xCoord);
				UpdateOverlayPosition_X(OverlayFiles[OverlayIndex]);
				PanReference = (double)xCoord;
			}
			else if (!movingRefereneLine)
			{
				Point mousePosition = e.GetPosition(TopWaveform);

				mousePosition = TopWaveform.RootGrid.TranslatePoint(mousePosition, TopWaveform.ModifierSurface);

				var xCoord = TopWaveform.XAxes[0].GetDataValue(mousePosition.X);

				switch (_tdrFile.SelectedCusor)
				{
					case 1:
						SetModified();
						_tdrFile.Cursor1x = (int)(double)xCoord;
						Cursor1.X1 = xCoord;
						Cursor1.X2 = xCoord;

						SampleAxisZoom1.VisibleRange = new DoubleRange(_tdrFile.Cursor1x - 100,
							_tdrFile.Cursor1x + 100);

						foreach (var overlayFile in OverlayFiles)
						{
							overlayFile.Zoom1XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor1x - 100 + overlayFile.pulseEdgeOffset,
								_tdrFile.Cursor1x + 100 + overlayFile.pulseEdgeOffset);
						}

						updateZoomLabels(true);
						break;
					case 2:
						SetModified();
						_tdrFile.Cursor2x = (int)(double)xCoord;
						Cursor2.X1 = xCoord;
						Cursor2.X2 = xCoord;

						SampleAxisZoom2.VisibleRange = new DoubleRange(_tdrFile.Cursor2x - 150,
							_tdrFile.Cursor2x + 150);

						foreach (var overlayFile in OverlayFiles)
						{
							overlayFile.Zoom2XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor2x - 150 + overlayFile.pulseEdgeOffset,
								_tdrFile.Cursor2x + 150 + overlayFile.pulseEdgeOffset);
						}

						updateZoomLabels(false);
						break;
					case 3:
						SetModified();
						_tdrFile.Cursor3x = (int)(double)xCoord;
						Cursor3.X1 = xCoord;
						Cursor3.X2 = xCoord;

						SampleAxisZoom3.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150,
							_tdrFile.Cursor3x + 150);

						foreach (var overlayFile in OverlayFiles)
						{
							overlayFile.Zoom3XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150 + overlayFile.pulseEdgeOffset,
								_tdrFile.Cursor3x + 150 + overlayFile.pulseEdgeOffset);
						}

						updateZoomLabels(false);
						break;
				}
			}

			// Ends dragging, so later mouse moves without a press are ignored.
			_isDragging = false;
		}
	}
}
