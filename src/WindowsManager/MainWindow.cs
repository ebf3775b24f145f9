/*
 * Shows the top-level windows reported by Wnd.GetWnds in a list and lets the user read and change
 * the selected one through a details panel. The constructor fills WndsList with the windows that
 * pass Filter, and SetBindings ties the list box to that collection and the detail controls to its
 * current item, with converters between Wnd property types and control values. Once the window is
 * first rendered, a loop on the UI thread keeps reconciling WndsList with a fresh enumeration and
 * refreshing the details, until closing clears ContinueUpdate. Text edits reach the Wnd only when
 * Enter is pressed; leaving a box without Enter puts its previous text back.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Interop;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using Microsoft.Win32;
using System.Drawing.Imaging;

namespace WindowsManager
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Changed in place by UpdateWndsList, never replaced, because the list box is bound once
        /// to this instance in SetBindings.
        /// </summary>
        ObservableCollection<Wnd> WndsList;
        /// <summary>
        /// Set when UpdateWndsList adds or removes an entry and cleared at the end of that same
        /// call, so it never carries over between passes.
        /// </summary>
        Boolean ListChanged = false;
        /// <summary>
        /// Loop condition of the polling loop in MainW_ContentRendered; the Closing handler clears
        /// it so the loop ends.
        /// </summary>
        Boolean ContinueUpdate = true;
        /// <summary>
        /// Text of the focused box when it got focus, or after its last Enter; a single field is
        /// enough because only one box has keyboard focus at a time.
        /// </summary>
        String OldText = String.Empty;

        public MainWindow()
        {
            InitializeComponent();

            // Filter reads the checkboxes, so this needs InitializeComponent to have run first.
            WndsList = new ObservableCollection<Wnd>(Wnd.GetWnds().Where(w => Filter(w)));
            SetBindings();
            // Sorting is applied to the list box's view, not to WndsList, so later Add calls can
            // append at the end and still show in process order, then thread order within a
            // process.
            lstbxWnds.Items.SortDescriptions.Add(new SortDescription("ProcessID", ListSortDirection.Ascending));
            lstbxWnds.Items.SortDescriptions.Add(new SortDescription("ThreadID", ListSortDirection.Ascending));
        }

        /// <summary>
        /// The two checkboxes pick one of four tests; every test needs a non-null, existing window
        /// from another process than this one. For example, with hidden shown and blank titles not
        /// shown, a hidden window titled "x" passes but a visible untitled one fails. A checkbox
        /// whose IsChecked is null matches neither true nor false, so it falls through to the last,
        /// strictest test.
        /// </summary>
        private Boolean Filter(Wnd w)
        {
            // Own process id comes from this window's handle, so the manager never lists its own
            // windows.
            var mewnd = new Wnd(new WindowInteropHelper(this).Handle);

            if (this.chkbxShowHiden.IsChecked == true && this.chkbxShowBlanTitle.IsChecked == true)
            {
                if (w != null && w.Exist && w.ProcessID != mewnd.ProcessID)
                    return true;
                return false;
            }

            if (this.chkbxShowHiden.IsChecked == true && this.chkbxShowBlanTitle.IsChecked == false)
            {
                if (w != null && w.Exist && w.Title.Length > 0 && w.ProcessID != mewnd.ProcessID)
                    return true;
                return false;
            }

            if (this.chkbxShowHiden.IsChecked == false && this.chkbxShowBlanTitle.IsChecked == true)
            {
                if (w != null && w.Exist && w.Visible && w.ProcessID != mewnd.ProcessID)
                    return true;
                return false;
            }

            if (w != null && w.Exist && w.Visible && w.Title.Length > 0 && w.ProcessID != mewnd.ProcessID)
                return true;
            return false;
        }

        /// <summary>
        /// Brings WndsList in line with the current filter and the current set of windows in two
        /// passes: drop entries that no longer pass, then add passing windows not yet present.
        /// </summary>
        private void UpdateWndsList()
        {
            // Walking backwards keeps the indices still to be visited valid after RemoveAt.
            for (int i = WndsList.Count - 1; i >= 0; i--)
                if (!Filter(WndsList[i]))
                {
                    WndsList.RemoveAt(i);
                    ListChanged = true;
                }

            // Contains uses the collection's equality test for Wnd, so duplicates are avoided only
            // as far as that test matches equal windows.
            foreach (var w in Wnd.GetWnds())
            {
                if (Filter(w) && !WndsList.Contains(w))
                {
                    this.WndsList.Add(w);
                    ListChanged = true;
                }
            }

            // Scrolls the selected item back into view only when the list changed, since added or
            // removed rows can move it out of sight.
            if (ListChanged)
            {
                lstbxWnds.ScrollIntoView(lstbxWnds.SelectedItem);
                ListChanged = false;
            }
        }

        /// <summary>
        /// Pulls fresh values from the selected Wnd into each detail control, skipping any control
        /// that holds keyboard focus so the user's half-typed edit is not overwritten. Nothing is
        /// refreshed when no window is selected or it has gone.
        /// </summary>
        private void ObserveStatus()
        {
            var wnd = lstbxWnds.SelectedItem as Wnd;

            if (wnd != null && wnd.Exist)
            {
                if (!txtTitle.IsKeyboardFocusWithin)
                    txtTitle.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                if (!txtX.IsKeyboardFocusWithin)
                    txtX.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                if (!txtY.IsKeyboardFocusWithin)
                    txtY.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                if (!txtWidth.IsKeyboardFocusWithin)
                    txtWidth.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                if (!txtHeight.IsKeyboardFocusWithin)
                    txtHeight.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                if (!combbxVisibility.IsKeyboardFocusWithin)
                    combbxVisibility.GetBindingExpression(Selector.SelectedIndexProperty).UpdateTarget();
                if (!combbxStatus.IsKeyboardFocusWithin)
                    combbxStatus.GetBindingExpression(Selector.SelectedIndexProperty).UpdateTarget();
                if (!combbxEnable.IsKeyboardFocusWithin)
                    combbxEnable.GetBindingExpression(Selector.SelectedIndexProperty).UpdateTarget();
                if (!chkbxTopmost.IsKeyboardFocusWithin)
                    chkbxTopmost.GetBindingExpression(CheckBox.IsCheckedProperty).UpdateTarget();
                if (!slidTransparency.IsKeyboardFocusWithin)
                    slidTransparency.GetBindingExpression(Slider.ValueProperty).UpdateTarget();
            }
        }

        /// <summary>
        /// The first three bindings link controls to other controls; the rest use relative paths
        /// resolved against gridStatus's DataContext, which is the list box's item view, so they
        /// follow its current item.
        /// </summary>
        private void SetBindings()
        {
            Binding sb1 = new Binding("Value");
            sb1.ElementName = slidTransparency.Name;
            sb1.Mode = BindingMode.TwoWay;
            // Explicit, so the slider moves only when something calls UpdateSource on this
            // binding.
            sb1.UpdateSourceTrigger = UpdateSourceTrigger.Explicit;
            sb1.Converter = new Double2StringInt();
            txtTransparency.SetBinding(TextBox.TextProperty, sb1);

            Binding sb2 = new Binding("Source");
            sb2.ElementName = imgIcon.Name;
            sb2.Converter = new ImageSource2Visibility();
            btnSaveIcon.SetBinding(Button.VisibilityProperty, sb2);

            // Position and size boxes are disabled while the status combo shows index 1 and
            // enabled for any other index.
            Binding sb3 = new Binding("SelectedIndex");
            sb3.ElementName = combbxStatus.Name;
            sb3.Converter = new SelectedIndex2IsEnable();
            txtHeight.SetBinding(IsEnabledProperty, sb3);
            txtWidth.SetBinding(IsEnabledProperty, sb3);
            txtX.SetBinding(IsEnabledProperty, sb3);
            txtY.SetBinding(IsEnabledProperty, sb3);

            Binding sb = new Binding();
            sb.Source = WndsList;
            lstbxWnds.SetBinding(ItemsControl.ItemsSourceProperty, sb);
            // A path binding on a collection view reads the view's current item, so every detail
            // binding below shows one Wnd rather than the list.
            gridStatus.DataContext = lstbxWnds.Items;

            Binding sbImgIcon = new Binding("Logo");
            imgIcon.SetBinding(System.Windows.Controls.Image.SourceProperty, sbImgIcon);

            Binding sbTitle = new Binding("Title");
            sbTitle.Mode = BindingMode.TwoWay;
            // Explicit, like the position and size boxes below: txt_KeyDown pushes the text only
            // on Enter.
            sbTitle.UpdateSourceTrigger = UpdateSourceTrigger.Explicit;
            txtTitle.SetBinding(TextBox.TextProperty, sbTitle);

            Binding sbH = new Binding("h");
            labHandle.SetBinding(ContentControl.ContentProperty, sbH);

            Binding sbClassName = new Binding("ClassName");
            labClassName.SetBinding(ContentControl.ContentProperty, sbClassName);

            Binding sbProcessID = new Binding("ProcessID");
            labProcessID.SetBinding(ContentControl.ContentProperty, sbProcessID);

            Binding sbThreadID = new Binding("ThreadID");
            labThreadID.SetBinding(ContentControl.ContentProperty, sbThreadID);

            Binding sbModuleFileName = new Binding("ModuleFileName");
            labEXE.SetBinding(ContentControl.ContentProperty, sbModuleFileName);

            Binding sbLeft = new Binding("Left");
            sbLeft.Mode = BindingMode.TwoWay;
            sbLeft.UpdateSourceTrigger = UpdateSourceTrigger.Explicit;
            sbLeft.Converter = new Int2String();
            txtX.SetBinding(TextBox.TextProperty, sbLeft);

            Binding sbTop = new Binding("Top");
            sbTop.Mode = BindingMode.TwoWay;
            sbTop.UpdateSourceTrigger = UpdateSourceTrigger.Explicit;
            sbTop.Converter = new Int2String();
            txtY.SetBinding(TextBox.TextProperty, sbTop);

            Binding sbWidth = new Binding("Width");
            sbWidth.Mode = BindingMode.TwoWay;
            sbWidth.UpdateSourceTrigger = UpdateSourceTrigger.Explicit;
            sbWidth.Converter = new Int2String();
            txtWidth.SetBinding(TextBox.TextProperty, sbWidth);

            Binding sbHeight = new Binding("Height");
            sbHeight.Mode = BindingMode.TwoWay;
            sbHeight.UpdateSourceTrigger = UpdateSourceTrigger.Explicit;
            sbHeight.Converter = new Int2String();
            txtHeight.SetBinding(TextBox.TextProperty, sbHeight);

            // The combo-box bindings use the default trigger for SelectedIndex, so picking an item
            // writes to the Wnd at once, without Enter.
            Binding sbVisible = new Binding("Visible");
            sbVisible.Mode = BindingMode.TwoWay;
            sbVisible.Converter = new Visible2CombxSelectedIndex();
            combbxVisibility.SetBinding(Selector.SelectedIndexProperty, sbVisible);

            Binding sbShowStatus = new Binding("ShowStatus");
            sbShowStatus.Mode = BindingMode.TwoWay;
            sbShowStatus.Converter = new ShowState2CombxSelectedIndex();
            combbxStatus.SetBinding(Selector.SelectedIndexProperty, sbShowStatus);

            Binding sbEnable = new Binding("Enable");
            sbEnable.Mode = BindingMode.TwoWay;
            sbEnable.Converter = new Enable2CombxSelectedIndex();
            combbxEnable.SetBinding(Selector.SelectedIndexProperty, sbEnable);

            Binding sbTopMost = new Binding("TopMost");
            sbTopMost.Mode = BindingMode.TwoWay;
            chkbxTopmost.SetBinding(CheckBox.IsCheckedProperty, sbTopMost);

            Binding sbTransparency = new Binding("Transparency");
            sbTransparency.Mode = BindingMode.TwoWay;
            sbTransparency.Converter = new Int2Double();
            slidTransparency.SetBinding(Slider.ValueProperty, sbTransparency);
        }

        private class Double2StringInt : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Truncates toward zero for display: slider value 127.8 shows as "127".
                Double v = (Double)value;
                return ((Int32)v).ToString();
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                String v = (String)value;
                Double result;
                // Parses with the current culture; text that does not parse leaves the slider
                // where it is.
                if (Double.TryParse(v, out result))
                    return result;
                else
                    return Binding.DoNothing;
            }
        }
        private class ImageSource2Visibility : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Drives the save-icon button: hidden, not collapsed, when there is no icon, so
                // the layout keeps its space.
                ImageSource v = (ImageSource)value;

                if (v == null)
                    return System.Windows.Visibility.Hidden;
                else
                    return Visibility.Visible;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return Binding.DoNothing;
                //不支持反向传递
            }
        }
        private class SelectedIndex2IsEnable : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Status index 1 gives false (disabled); 0, 2 or any other index gives true.
                int v = (int)value;
                if (v == 1)
                    return false;
                else
                    return true;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }
        private class Int2String : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return ((int)value).ToString();
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int result;
                // Input like "12a" does not parse, so the Wnd keeps its value; "0" written by
                // txt_KeyDown for an empty box parses fine.
                if (Int32.TryParse(value.ToString(), out result))
                    return result;
                else
                    return Binding.DoNothing;
            }
        }
        private class Visible2CombxSelectedIndex : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // true maps to combo index 0 and false to index 1; the combo items must keep that
                // order.
                Boolean v = (Boolean)value;
                if (v)
                    return 0;
                else
                    return 1;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Index 0 means true and every other index means false.
                int v = (int)value;
                if (v == 0)
                    return true;
                return false;
            }
        }
        private class ShowState2CombxSelectedIndex : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Combo index equals the enum's numeric value, so the combo items must be listed
                // in the enum's numeric order.
                Int32 v = (Int32)((Wnd.WndShowStat)value);
                return v;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int v = (int)value;
                return (Wnd.WndShowStat)v;
            }
        }
        private class Enable2CombxSelectedIndex : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                Boolean v = (Boolean)value;
                if (v)
                    return 0;
                else
                    return 1;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int v = (int)value;
                if (v == 0)
                    return true;
                return false;
            }
        }
        private class Int2Double : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Slider range is double but Transparency is int; ConvertBack truncates, so a
                // slider value of 200.9 writes 200.
                int v = (int)value;
                return (double)v;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                double v = (double)value;
                return (int)v;
            }
        }

        private void labEXE_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Quotes are stripped from the path and then put back around it, so paths with spaces
            // reach Explorer as one argument to /select.
            if (labEXE.Content != null)
                Process.Start("explorer", "/select,\"" + labEXE.Content.ToString().Replace("\"", "") + "\"");
        }

        private void labAbout_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Window about = new WAbout();
            about.Owner = this;
            about.ShowDialog();
        }

        private void MainW_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking F1 handled stops the key from reaching the focused control after the about
            // box closes.
            if (e.Key == Key.F1)
            {
                Window about = new WAbout();
                about.Owner = this;
                about.ShowDialog();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs the window's update loop directly in this handler: each pass reconciles the list,
        /// refreshes the details, then calls App.DoEvents. The Closing handler that ends the loop
        /// is itself a UI event, so it can only run from within those App.DoEvents calls.
        /// </summary>
        private void MainW_ContentRendered(object sender, EventArgs e)
        {
            // Selects the first row before polling starts so the details panel has an item to
            // show.
            if (lstbxWnds.HasItems)
                lstbxWnds.SelectedIndex = 0;

            while (ContinueUpdate)
            {
                UpdateWndsList();
                ObserveStatus();
                App.DoEvents();
            }
        }

        private void MainW_Closing(object sender, CancelEventArgs e)
        {
            ContinueUpdate = false;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            var wnd = lstbxWnds.SelectedItem as Wnd;
            try
            {
                // Errors from closing the target window are reported in a message box rather than
                // ending the loop that called this handler.
                if (wnd != null && wnd.Exist)
                    wnd.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void btnSaveIcon_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog save = new SaveFileDialog();
            save.Filter = "图标文件|*.ico";
            save.DefaultExt = ".ico";
            save.ValidateNames = true;
            save.OverwritePrompt = true;
            save.InitialDirectory = Environment.CurrentDirectory;
            save.Title = "图标保存为";
            // The file name is asked for first; selection is read afterwards, so a window that
            // vanished while the dialog was open gives no file.
            if (save.ShowDialog() == true)
            {
                var wnd = lstbxWnds.SelectedItem as Wnd;
                if (wnd != null && wnd.Exist)
                {
                    // The icon is taken from the program file, not from the window, and is written
                    // in the icon file format.
                    using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(wnd.ModuleFileName))
                    using (var file = System.IO.File.Create(save.FileName))
                    {
                        icon.Save(file);
                    }
                }
            }
        }

        /// <summary>
        /// Only Return, Backspace, Delete, Left, Right, Home, End and the main-row and keypad
        /// digits get through; marking any other key handled keeps it from reaching the box.
        /// </summary>
        private void txtInt_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Back && e.Key != Key.Delete && e.Key != Key.Left && e.Key != Key.Right && e.Key != Key.Home && e.Key != Key.End &&
                e.Key != Key.D0 && e.Key != Key.D1 && e.Key != Key.D2 && e.Key != Key.D3 && e.Key != Key.D4 && e.Key != Key.D5 && e.Key != Key.D6 && e.Key != Key.D7 && e.Key != Key.D8 && e.Key != Key.D9 &&
                e.Key != Key.NumPad0 && e.Key != Key.NumPad1 && e.Key != Key.NumPad2 && e.Key != Key.NumPad3 && e.Key != Key.NumPad4 && e.Key != Key.NumPad5 && e.Key != Key.NumPad6 && e.Key != Key.NumPad7 && e.Key != Key.NumPad8 && e.Key != Key.NumPad9
                )
                e.Handled = true;
        }

        /// <summary>
        /// On focus gain, shows the hint label and remembers the text; on focus loss, hides it and
        /// puts back the remembered text. Because txt_KeyDown updates OldText on Enter, a confirmed
        /// edit stays, while e.g. typing 250 over 100 and clicking away shows 100 again. Restoring
        /// the text does not touch the Wnd, since these bindings update their source only on
        /// explicit request.
        /// </summary>
        private void txt_IsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((sender as TextBox).IsKeyboardFocused == true)
            {
                this.labInfo.Visibility = Visibility.Visible;
                OldText = (sender as TextBox).Text;
            }
            else
            {
                this.labInfo.Visibility = Visibility.Hidden;
                var text = sender as TextBox;
                if (text.Text != this.OldText)
                    text.Text = this.OldText;
            }
        }

        private void txt_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var text = sender as TextBox;
                // An empty number box becomes "0" before writing back; the title box, which shares
                // this handler, writes an empty title as it is.
                if (text.Text == String.Empty && text != txtTitle)
                    text.Text = "0";
                // Remembers the confirmed text so the focus-loss handler does not undo it.
                OldText = text.Text;
                // Writes through the converter; if the text does not parse, the Wnd keeps its
                // value and the next ObserveStatus pass, once focus leaves, shows the real value
                // again.
                text.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            }
        }
    }
}
