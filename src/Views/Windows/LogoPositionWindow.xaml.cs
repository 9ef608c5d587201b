/*
 * Lets the user place and scale a practice logo on a scaled preview of either the A4 page header
 * or the A6 prescription header, and writes each change straight into the selected profile. The
 * Current* properties send every read and write either to the main profile on the view model or,
 * when _profil is set, to the selected additional profile, so every handler works the same for
 * both. ReloadEditorValues snapshots the profile's values for revert, resets the slider, loads the
 * image and sizes the canvas. The slider, drag and button handlers then change scale or offsets
 * and call UpdateLogoPosition to clamp the drawn position again. Saving runs the view model's save
 * command and closes the window.
 */
using System;
using System.Linq;
using Wpf.Ui.Controls;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Core.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;

namespace PraxismanagerV2.Views.Windows
{
    public partial class LogoPositionWindow : FluentWindow
    {
        private SettingsViewModel _vm;
        /// <summary>
        /// Null means the main profile (_vm.Praxis) is edited; the profile dropdown swaps this at
        /// runtime.
        /// </summary>
        private StammdatenProfil _profil;
        /// <summary>
        /// Fixed for the window's lifetime; it selects the A6 prescription set of scale and offset
        /// values and its canvas size instead of the A4 set.
        /// </summary>
        private bool _isRezept;

        /// <summary>
        /// Read-only, because only the logo's placement is edited here, not the file itself.
        /// </summary>
        private string CurrentLogoPath
        {
            get => _profil == null ? _vm.Praxis.LogoPath : _profil.LogoPath;
        }

        private double CurrentScale
        {
            get => _profil == null ? _vm.Praxis.LogoScale : _profil.LogoScale;
            set { if (_profil != null) _profil.LogoScale = value; else _vm.Praxis.LogoScale = value; }
        }

        private double CurrentScaleRezept
        {
            get => _profil == null ? _vm.Praxis.LogoScaleRezept : _profil.LogoScaleRezept;
            set { if (_profil != null) _profil.LogoScaleRezept = value; else _vm.Praxis.LogoScaleRezept = value; }
        }

        private double CurrentLogoOffsetX
        {
            get => _profil == null ? _vm.Praxis.LogoOffsetX : _profil.LogoOffsetX;
            set { if (_profil != null) _profil.LogoOffsetX = value; else _vm.Praxis.LogoOffsetX = value; }
        }

        private double CurrentLogoOffsetY
        {
            get => _profil == null ? _vm.Praxis.LogoOffsetY : _profil.LogoOffsetY;
            set { if (_profil != null) _profil.LogoOffsetY = value; else _vm.Praxis.LogoOffsetY = value; }
        }

        private double CurrentLogoOffsetRezeptX
        {
            get => _profil == null ? _vm.Praxis.LogoOffsetRezeptX : _profil.LogoOffsetRezeptX;
            set { if (_profil != null) _profil.LogoOffsetRezeptX = value; else _vm.Praxis.LogoOffsetRezeptX = value; }
        }

        private double CurrentLogoOffsetRezeptY
        {
            get => _profil == null ? _vm.Praxis.LogoOffsetRezeptY : _profil.LogoOffsetRezeptY;
            set { if (_profil != null) _profil.LogoOffsetRezeptY = value; else _vm.Praxis.LogoOffsetRezeptY = value; }
        }

        // Drag states
        private bool _isDraggingLogo = false;
        /// <summary>
        /// Pointer position on EditorCanvas at mouse-down; moves are measured relative to it so the
        /// logo keeps its grab point instead of jumping to the cursor.
        /// </summary>
        private Point _clickPositionLogo;
        private double _initialLogoX, _initialLogoY;

        // Initial properties to support Revert button
        private double _origScale, _origScaleRez;
        private double _origLogoX, _origLogoY;
        private double _origRezLogoX, _origRezLogoY;

        /// <param name="profil">Optionales Zusatzprofil – wenn null, wird das Hauptprofil bearbeitet.</param>
        public LogoPositionWindow(SettingsViewModel vm, bool isRezept = false, StammdatenProfil profil = null)
        {
            InitializeComponent();
            _vm = vm;
            _isRezept = isRezept;
            _profil = profil;
            DataContext = _vm;

            Title = _isRezept ? "Design Live-Editor (Rezept-Format / A6)" : "Design Live-Editor (A4)";

            LoadProfiles();
        }

        /// <summary>
        /// Builds the dropdown with the main profile first, carrying a null model, followed by the
        /// additional profiles only when the view model reports premium and its list is not null.
        /// </summary>
        private void LoadProfiles()
        {
            var profiles = new System.Collections.Generic.List<EditorProfileDropdownItem>();

            // Hauptprofil immer hinzufügen
            string hauptName = string.IsNullOrWhiteSpace(_vm.Praxis.PraxisName) ? "Hauptprofil" : $"Hauptprofil ({_vm.Praxis.PraxisName})";
            profiles.Add(new EditorProfileDropdownItem { DisplayName = hauptName, IsMain = true, ProfilModel = null });

            // Premium/Pro-Profile hinzufügen
            if (_vm.IsPremium && _vm.ZusatzProfileList != null)
            {
                foreach (var p in _vm.ZusatzProfileList)
                {
                    profiles.Add(new EditorProfileDropdownItem { DisplayName = p.ProfilName, IsMain = false, ProfilModel = p });
                }
            }

            CmbEditorProfile.ItemsSource = profiles;

            // Das aktuell bearbeitete Profil vorauswählen
            if (_profil != null)
            {
                // Matches by Id rather than by reference; if the passed profile is not in the
                // list, for instance when not premium, the main entry is selected instead.
                var selected = profiles.FirstOrDefault(x => !x.IsMain && x.ProfilModel?.Id == _profil.Id);
                CmbEditorProfile.SelectedItem = selected ?? profiles[0];
            }
            else
            {
                CmbEditorProfile.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The main entry carries a null model, so selecting it sets _profil to null and the
        /// Current* properties fall back to _vm.Praxis.
        /// </summary>
        private void CmbEditorProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbEditorProfile.SelectedItem is EditorProfileDropdownItem item)
            {
                _profil = item.IsMain ? null : item.ProfilModel;
                ReloadEditorValues();
            }
        }

        /// <summary>
        /// Runs on load and on every profile switch, so the revert snapshot always belongs to the
        /// profile currently shown.
        /// </summary>
        private void ReloadEditorValues()
        {
            // Cache initial values to reset easily via "Zurücksetzen" button
            _origScale = CurrentScale > 0 ? CurrentScale : 1.0;
            _origScaleRez = CurrentScaleRezept > 0 ? CurrentScaleRezept : 1.0;
            _origLogoX = CurrentLogoOffsetX;
            _origLogoY = CurrentLogoOffsetY;
            _origRezLogoX = CurrentLogoOffsetRezeptX;
            _origRezLogoY = CurrentLogoOffsetRezeptY;

            // This is set before the new logo loads, with the previous logo cleared so the slider
            // handler neither clamps against it nor stores into this profile. LoadImageSafely then
            // sets the width and applies the max-scale clamp for the new logo.
            DragLogoImage.Source = null;
            SliderScale.Value = _isRezept ? _origScaleRez : _origScale;

            // Must run after the slider reset so that UpdateImageSize clamps the restored scale
            // against the new image's aspect ratio.
            LoadImageSafely();

            if (_isRezept)
            {
                // Rezept format: A6
                // Height = 60px, PageHeight = 385px
                SetCanvasDimensions(width: 269.3, headerHeight: 60, pageHeight: 385);
            }
            else
            {
                // A4 format
                // Width = 142.5mm * 3.779527559 = 538.58 px
                // Height = 140px, PageHeight = 770px
                SetCanvasDimensions(width: 538.58, headerHeight: 140, pageHeight: 770);
            }

            // Runs last, because the clamp bounds depend on the image width set above.
            UpdateLogoPosition();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ReloadEditorValues();
        }

        /// <summary>
        /// A missing path, a missing file or any load error leaves the image empty; the sizing and
        /// slider code then skip their work because Source is null.
        /// </summary>
        private void LoadImageSafely()
        {
            var path = CurrentLogoPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                DragLogoImage.Source = null;
                return;
            }
            
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open after
                // loading.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(path);
                bi.EndInit();
                DragLogoImage.Source = bi;
                
                UpdateImageSize();
            }
            catch { DragLogoImage.Source = null; }
        }

        /// <summary>
        /// In A4 mode the limit is a flat 3.0. In A6 mode the logo must fit the 269.3 x 60 header:
        /// the width allows 269.3 / 150 = 1.795, and the height limit depends on the aspect ratio.
        /// Example: a 300 x 100 image has aspect 3, so at base width 150 it is 50 tall, the height
        /// limit is 60 / 50 = 1.2, and the result is min(1.795, 1.2) = 1.2.
        /// </summary>
        private double GetMaxScale()
        {
            if (!_isRezept) return 3.0;
            
            double cWidth = 269.3; // A6 Header Width
            double cHeight = 60.0; // A6 Header Height
            double liWidth = 150.0; // Logo measure width
            
            double maxScaleFromWidth = cWidth / liWidth; // 1.795
            double maxScaleFromHeight = 3.0; // Default
            
            if (DragLogoImage.Source is BitmapSource bi)
            {
                double aspect = bi.Width / bi.Height;
                double liHeight = liWidth / aspect;
                maxScaleFromHeight = cHeight / liHeight;
            }
            
            return Math.Min(maxScaleFromWidth, maxScaleFromHeight);
        }

        /// <summary>
        /// Applies the stored scale to the display width; if the scale exceeds the maximum, the
        /// clamped value is written back to the profile and the slider.
        /// </summary>
        private void UpdateImageSize()
        {
            if (DragLogoImage.Source == null) return;
            
            double currentScale = _isRezept ? CurrentScaleRezept : CurrentScale;
            if (currentScale <= 0) currentScale = 1.0;
            
            double maxScale = GetMaxScale();
            if (currentScale > maxScale)
            {
                currentScale = maxScale;
                if (_isRezept) CurrentScaleRezept = currentScale;
                else CurrentScale = currentScale;
                SliderScale.Value = currentScale;
            }
            
            // Display width is base width times scale, e.g. A4 at scale 1.5 gives 200 * 1.5 = 300
            // px.
            double baseWidth = _isRezept ? 150.0 : 200.0;
            DragLogoImage.Width = baseWidth * currentScale;
        }

        /// <summary>
        /// Only the drawn position is clamped; the stored offsets keep whatever value was written,
        /// including values out of range.
        /// </summary>
        private void UpdateLogoPosition()
        {
            double x = _isRezept ? CurrentLogoOffsetRezeptX : CurrentLogoOffsetX;
            double y = _isRezept ? CurrentLogoOffsetRezeptY : CurrentLogoOffsetY;
            
            if (double.IsNaN(x) || double.IsInfinity(x)) x = 0;
            if (double.IsNaN(y) || double.IsInfinity(y)) y = 0;

            double cWidth = _isRezept ? 269.3 : 538.58;
            double cHeight = _isRezept ? 60.0 : 140.0;
            double liWidth = _isRezept ? 150.0 : 200.0;
            double liWidthCurrent = DragLogoImage.Width > 0 ? DragLogoImage.Width : liWidth;
            // Fallback height when no image is loaded; otherwise the height follows the bitmap's
            // aspect ratio.
            double liHeightCurrent = 50;
            if (DragLogoImage.Source is BitmapSource bi)
            {
                liHeightCurrent = liWidthCurrent / (bi.Width / bi.Height);
            }

            if (_isRezept)
            {
                // A6 keeps the whole logo inside the header; the inner Max(0, ...) pins it to 0
                // when the logo is larger than the header.
                x = Math.Max(0, Math.Min(x, Math.Max(0, cWidth - liWidthCurrent)));
                y = Math.Max(0, Math.Min(y, Math.Max(0, cHeight - liHeightCurrent)));
            }
            else
            {
                // A4 lets the logo overhang: at least 50 px stays on the canvas horizontally, and
                // it may go down to 150 px below the header. Example: a 200 px wide logo gets x in
                // [-150, 488.58].
                x = Math.Max(-liWidthCurrent + 50, Math.Min(x, cWidth - 50));
                y = Math.Max(-liHeightCurrent + 50, Math.Min(y, cHeight + 150));
            }

            Canvas.SetLeft(DragLogoImage, x);
            Canvas.SetTop(DragLogoImage, y);
        }

        /// <summary>
        /// Gives the page border the full page height and the drawing canvas only the header
        /// height; the header line is drawn at headerHeight - 1 so it lies on the canvas's last
        /// row, e.g. y = 139 for A4.
        /// </summary>
        private void SetCanvasDimensions(double width, double headerHeight, double pageHeight)
        {
            if (PageBorder != null)
            {
                PageBorder.Width = width;
                PageBorder.Height = pageHeight;
            }
            if (EditorCanvas != null)
            {
                EditorCanvas.Width = width;
                EditorCanvas.Height = headerHeight;
            }
            if (HeaderLine != null)
            {
                HeaderLine.X2 = width;
                HeaderLine.Y1 = headerHeight - 1;
                HeaderLine.Y2 = headerHeight - 1;
            }
        }

        private void SliderScale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Without an image nothing is stored, so moving the slider with no logo loaded leaves
            // the profile's scale unchanged.
            if (DragLogoImage == null || DragLogoImage.Source == null || double.IsNaN(e.NewValue)) return;
            
            double scaleValue = e.NewValue;
            if (scaleValue <= 0) scaleValue = 1.0;
            
            double maxScale = GetMaxScale();
            if (scaleValue > maxScale)
            {
                scaleValue = maxScale;
                // Setting the slider raises this handler again with the clamped value, and that
                // call does the sizing and storing; returning here keeps the work from being done
                // twice.
                SliderScale.Value = scaleValue;
                return;
            }
            
            // Update visual width instead of physical percentage
            double baseWidth = _isRezept ? 150.0 : 200.0;
            DragLogoImage.Width = baseWidth * scaleValue; 

            if (_isRezept)
            {
                CurrentScaleRezept = scaleValue;
            }
            else
            {
                CurrentScale = scaleValue;
            }

            UpdateLogoPosition();
        }

        /// <summary>
        /// Capturing the mouse keeps move and up events coming to the image even when the pointer
        /// leaves it during a fast drag.
        /// </summary>
        private void Logo_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _isDraggingLogo = true;
            _clickPositionLogo = e.GetPosition(EditorCanvas);
            _initialLogoX = Canvas.GetLeft(DragLogoImage);
            _initialLogoY = Canvas.GetTop(DragLogoImage);
            
            // Canvas.GetLeft and GetTop return NaN when no position has been set yet.
            if (double.IsNaN(_initialLogoX)) _initialLogoX = 0;
            if (double.IsNaN(_initialLogoY)) _initialLogoY = 0;
            
            DragLogoImage.CaptureMouse();
        }

        private void Logo_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isDraggingLogo)
            {
                Point currentPosition = e.GetPosition(EditorCanvas);
                double deltaX = currentPosition.X - _clickPositionLogo.X;
                double deltaY = currentPosition.Y - _clickPositionLogo.Y;

                // Example: a logo at 100, pressed at canvas x 120 and now at 150, gives delta 30
                // and newX 130.
                double newX = _initialLogoX + deltaX;
                double newY = _initialLogoY + deltaY;

                // The raw, unclamped position is stored; UpdateLogoPosition clamps only what is
                // drawn.
                if (_isRezept)
                {
                    CurrentLogoOffsetRezeptX = newX;
                    CurrentLogoOffsetRezeptY = newY;
                }
                else
                {
                    CurrentLogoOffsetX = newX;
                    CurrentLogoOffsetY = newY;
                }

                UpdateLogoPosition();
            }
        }

        private void Logo_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _isDraggingLogo = false;
            DragLogoImage.ReleaseMouseCapture();
        }

        /// <summary>
        /// Derives width and height the same way UpdateLogoPosition does. Example for A4 with a 200
        /// x 100 logo: x = (538.58 - 200) / 2 = 169.29 and y = (140 - 100) / 2 = 20.
        /// </summary>
        private void BtnCenter_Click(object sender, RoutedEventArgs e)
        {
            double cWidth = _isRezept ? 269.3 : 538.58;
            double cHeight = _isRezept ? 60.0 : 140.0;
            double liWidth = _isRezept ? 150.0 : 200.0;
            double liWidthCurrent = DragLogoImage.Width > 0 ? DragLogoImage.Width : liWidth;
            double liHeightCurrent = 50;
            if (DragLogoImage.Source is BitmapSource bi)
            {
                liHeightCurrent = liWidthCurrent / (bi.Width / bi.Height);
            }

            double newX = (cWidth - liWidthCurrent) / 2.0;
            double newY = (cHeight - liHeightCurrent) / 2.0;

            if (_isRezept)
            {
                // A6 offsets are kept at or above 0; A4 may store negative values when the logo is
                // larger than the header.
                CurrentLogoOffsetRezeptX = Math.Max(0, newX);
                CurrentLogoOffsetRezeptY = Math.Max(0, newY);
            }
            else
            {
                CurrentLogoOffsetX = newX;
                CurrentLogoOffsetY = newY;
            }

            UpdateLogoPosition();
        }

        /// <summary>
        /// Restores all six values of the current profile from the snapshot taken at the last load
        /// or profile switch; edits to a previously selected profile are not reverted.
        /// </summary>
        private void BtnRevert_Click(object sender, RoutedEventArgs e)
        {
            CurrentScale = _origScale;
            CurrentScaleRezept = _origScaleRez;
            CurrentLogoOffsetX = _origLogoX;
            CurrentLogoOffsetY = _origLogoY;
            CurrentLogoOffsetRezeptX = _origRezLogoX;
            CurrentLogoOffsetRezeptY = _origRezLogoY;

            // The slider's change handler fires only if the value differs, so UpdateImageSize is
            // called explicitly to apply the width and clamp in every case.
            SliderScale.Value = _isRezept ? _origScaleRez : _origScale;
            UpdateImageSize();
            UpdateLogoPosition();
        }

        /// <summary>
        /// Runs the view model's save command only when it exists and can execute; the window
        /// closes afterwards in every case, including when saving throws.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_vm != null && _vm.SaveSettingsCommand != null)
                {
                    if (_vm.SaveSettingsCommand.CanExecute(null))
                    {
                        _vm.SaveSettingsCommand.Execute(null);
                    }
                }
            }
            catch { }
            Close();
        }
    }
}
