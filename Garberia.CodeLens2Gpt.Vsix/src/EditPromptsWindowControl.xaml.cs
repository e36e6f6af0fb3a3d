/*
 * Code-behind for a WPF editor of prompt rows, where each row holds a title, an instruction kind
 * chosen in comboBox2 and prompt text. The list view holds PromptListViewData items. Selecting an
 * item copies its three columns into the editors, and any edit writes all three editor values back
 * into the selected item through RefreshListView. stopRefreshControls blocks that write-back while
 * a selection is filling the editors, and dataChanged records unsaved edits for the OK and closing
 * checks. Rows are loaded from and saved through PromptData; the save button also stores the
 * resulting CSV in the package's general options.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System;
using Serilog;
using Garberia.CodeLens2Gpt.CodeLensVS.UI;
using Garberia.CodeLens2Gpt.CodeLensVS.UI.Model;
using AnalyticsCodeLens2Gpt = Garberia.UnityCodeAssist.ProjectData.AnalyticsCodeLens2Gpt;

namespace Garberia.CodeLens2Gpt.Vsix {
    public partial class EditPromptsWindowControl : System.Windows.Controls.UserControl {

        /// <summary>
        /// Set only while listView1_SelectionChanged fills the editors, so the change events that
        /// filling raises neither rewrite the item nor mark the data changed.
        /// </summary>
        bool stopRefreshControls = false;
        /// <summary>
        /// Unsaved-edit flag. Add, remove, reorder and editor edits set it, and loading or saving
        /// clears it; okButton_Click and Window_Closing save only when it is set.
        /// </summary>
        bool dataChanged = false;

        public EditPromptsWindowControl() {
            InitializeComponent();
        }

        void Close() {
        }

        string Title { get => "Edit Prompts"; }
        /// <summary>
        /// Reloads rows from PromptData, which drops unsaved edits, hides the warning text, and
        /// makes sure one row exists and is selected. The flag is cleared last because AddRow's
        /// editor assignments go through the change handlers, which can set it.
        /// </summary>
        public void UpdateContentData() {
            WarningText.Visibility = Visibility.Collapsed;
            ShowData();
            if (listView1.Items.Count == 0) {
                AddRow();
            }
            else {
                listView1.SelectedIndex = 0;
            }
            setDataChanged(false);
            textBox1.Focus();
        }

        void addButton_Click(object sender, RoutedEventArgs e) {
            try {
                setDataChanged(true);
                AddRow();
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(addButton_Click));
            }
        }

        /// <summary>
        /// Appends a row of default texts and selects it, which fills the editors through
        /// listView1_SelectionChanged; the editors are then set to the same defaults and focus
        /// moves to the title box.
        /// </summary>
        void AddRow() {
            var column1Text = "Title";
            var column2Text = InstructionData.InstructionKind.Tell.ToString();
            var column3Text = "Write the prompt to be sent to ChatGPT here";
            listView1.Items.Add(new PromptListViewData(column1Text, column2Text, column3Text));
            listView1.SelectedIndex = listView1.Items.Count - 1;
            textBox1.Text = column1Text;
            comboBox2.Text = column2Text;
            textBox3.Text = column3Text;

            textBox1.Focus();
        }

        /// <summary>
        /// Keeps the selection at the same index where it can. Removing index 2 of 4 leaves 3 items
        /// and index 2 is reselected. Removing index 2 of 3 leaves 2 items, so 2 &gt; 1 and the new
        /// last index 1 is selected. An emptied list gets a fresh default row so the editors always
        /// have an item to write into.
        /// </summary>
        void removeButton_Click(object sender, RoutedEventArgs e) {
            try {
                setDataChanged(true);
                var oldSelectedIndex = listView1.SelectedIndex;
                listView1.Items.Remove(listView1.SelectedItem);
                if (listView1.Items.Count == 0) {
                    AddRow();
                }
                else if (oldSelectedIndex <= listView1.Items.Count - 1) {
                    listView1.SelectedIndex = oldSelectedIndex;
                }
                else {
                    listView1.SelectedIndex = listView1.Items.Count - 1;
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(removeButton_Click));
            }
        }

        /// <summary>
        /// Writes the three editor values into the selected item. It does nothing without a
        /// selection or while the editors are being filled from one, so loading a row never counts
        /// as an edit.
        /// </summary>
        void RefreshListView(string value1, string value2, string value3) {
            var currentItem = (PromptListViewData)listView1.SelectedItem;
            if (currentItem != null && !stopRefreshControls) {
                setDataChanged(true);
                currentItem.Col1 = value1;
                currentItem.Col2 = value2;
                currentItem.Col3 = value3;
                // Redraws the rows so the in-place changes to the item's columns show in the list.
                listView1.Items.Refresh();
            }
        }

        /// <summary>
        /// Each editor handler passes all three values, not only its own, so the selected item
        /// always matches the full editor state.
        /// </summary>
        void textBox1_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                RefreshListView(textBox1.Text, GetComboBox2Text(), textBox3.Text);
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(textBox1_TextChanged));
            }
        }

        void textBox2_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                RefreshListView(textBox1.Text, GetComboBox2Text(), textBox3.Text);
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(textBox2_TextChanged));
            }
        }

        void textBox3_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                RefreshListView(textBox1.Text, GetComboBox2Text(), textBox3.Text);
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(textBox3_TextChanged));
            }
        }

        void listView1_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                var currentItem = (PromptListViewData)listView1.SelectedItem;
                if (currentItem != null) {
                    stopRefreshControls = true;
                    textBox1.Text = currentItem.Col1;
                    comboBox2.Text = currentItem.Col2;
                    textBox3.Text = currentItem.Col3;
                    stopRefreshControls = false;
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(listView1_SelectionChanged));
            }
        }

        /// <summary>
        /// Same load sequence as UpdateContentData, except that it does not touch the warning text.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e) {
            try {
                ShowData();
                if (listView1.Items.Count == 0) {
                    AddRow();
                }
                else {
                    listView1.SelectedIndex = 0;
                }
                setDataChanged(false);
                textBox1.Focus();
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(Window_Loaded));
            }
        }

        /// <summary>
        /// Clears the list and refills it from a new PromptData, so any unsaved edits in the list
        /// are lost.
        /// </summary>
        void ShowData() {
            var promptData = new PromptData();
            listView1.Items.Clear();
            foreach (var item in promptData.GetRows()) {
                listView1.Items.Add(item);
            }
        }

        /// <summary>
        /// The button is disabled during the save and enabled again in finally, even if Save
        /// throws. The CSV from Save is also put into the package's general options and stored, but
        /// only when the package instance exists; the warning text is shown after each save.
        /// </summary>
        void saveButton_Click(object sender, RoutedEventArgs e) {
            try {
                saveButton.IsEnabled = false;
                var metadataCsv = new PromptData().Save(listView1.Items);
                setDataChanged(false);

                WarningText.Visibility = Visibility.Visible;

                var package = VsixPackage.Instance;
                if (package != null) {
                    package.GeneralOptions.CodeLens2GptPrompts = metadataCsv;
                    package.GeneralOptions.SaveSettingsToStorage();
                }

                Log.Information("Prompts saved");
                AnalyticsCodeLens2Gpt.AddDesignEvent("SavePrompts");
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(saveButton_Click));
            }
            finally {
                saveButton.IsEnabled = true;
            }
        }

        void closeButton_Click(object sender, RoutedEventArgs e) {
            try {
                closeButton.IsEnabled = false;
                // Reloads the saved rows, discarding unsaved edits in the list.
                UpdateContentData();
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(closeButton_Click));
            }
            finally {
                closeButton.IsEnabled = true;
            }
        }

        void okButton_Click(object sender, RoutedEventArgs e) {
            try {
                if (dataChanged) {
                    var promptData = new PromptData();
                    promptData.Save(listView1.Items);
                    setDataChanged(false);
                }
                Close();
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(okButton_Click));
            }
        }

        void setDataChanged(bool value) {
            dataChanged = value;
        }

        /// <summary>
        /// Yes saves and lets the window close, Cancel keeps it open through e.Cancel, and No
        /// closes without saving.
        /// </summary>
        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            try {
                if (dataChanged) {
                    var dialog = MessageBox.Show("Your changes are not saved. Do you want to save it now?", Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (dialog == MessageBoxResult.Yes) {
                        var promptData = new PromptData();
                        promptData.Save(listView1.Items);
                        setDataChanged(false);
                    } else if (dialog == MessageBoxResult.Cancel) {
                        e.Cancel = true;
                    } else {

                    }
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(Window_Closing));
            }
        }

        /// <summary>
        /// Escape undo: puts back the value that StoreCurrentValue stored in Tag when the control
        /// got focus, so Tag must have been set by a focus handler before this runs.
        /// </summary>
        void RestoreOldValue(object sender) {
            if (sender is TextBox textBox) {
                if (textBox.Text != textBox.Tag.ToString()) {
                    textBox.Text = textBox.Tag.ToString();
                    // Selects the restored text again, matching the select-all on focus.
                    textBox.SelectAll();
                }
            }
            else if (sender is ComboBox comboBox) {
                // For the combo box, the selected value's string is compared with the stored Tag
                // and set back only when they differ.
                if (comboBox.SelectedValue.ToString() != comboBox.Tag.ToString()) {
                    comboBox.SelectedValue = comboBox.Tag.ToString();
                }
            }
        }

        void StoreCurrentValue(object sender) {
            if (sender is ComboBox comboBox2) {
                comboBox2.Tag = comboBox2.SelectedValue.ToString();
            }
            if (sender is TextBox textBox) {
                textBox.Tag = textBox.Text;
            }
        }

        void textBox1_GotFocus(object sender, RoutedEventArgs e) {
            try {
                StoreCurrentValue(sender);
                textBox1.SelectAll();
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(textBox1_GotFocus));
            }
        }

        void textBox2_GotFocus(object sender, RoutedEventArgs e) {
            try {
                StoreCurrentValue(sender);
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(textBox2_GotFocus));
            }
        }

        void textBox3_GotFocus(object sender, RoutedEventArgs e) {
            try {
                StoreCurrentValue(sender);
                textBox3.SelectAll();
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(textBox3_GotFocus));
            }
        }

        void textBox1_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            try {
                if (e.Key == System.Windows.Input.Key.Escape) {
                    RestoreOldValue(sender);
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(textBox1_KeyDown));
            }
        }

        void textBox2_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            try {
                if (e.Key == System.Windows.Input.Key.Escape) {
                    RestoreOldValue(sender);
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(textBox2_KeyDown));
            }
        }

        void textBox3_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            try {
                if (e.Key == System.Windows.Input.Key.Escape) {
                    RestoreOldValue(sender);
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(textBox3_KeyDown));
            }
        }

        /// <summary>
        /// Moving index 2 up: the item is inserted at 1, which pushes the original to 3;
        /// RemoveAt(3) drops the original, and index 1 is selected. Index 0, and no selection (-1),
        /// return early.
        /// </summary>
        void upButton_Click(object sender, RoutedEventArgs e) {
            try {
                var oldSelectedIndex = listView1.SelectedIndex;
                if (oldSelectedIndex < 1) {
                    return;
                }

                listView1.Items.Insert(oldSelectedIndex - 1, listView1.SelectedItem);
                listView1.Items.RemoveAt(oldSelectedIndex + 1);
                listView1.SelectedIndex = oldSelectedIndex - 1;

                setDataChanged(true);
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(upButton_Click));
            }
        }

        /// <summary>
        /// Moving index 1 down in 4 items: inserting at 3 places the item after its neighbour,
        /// RemoveAt(1) drops the original so the moved item ends up at 2, and index 2 is selected.
        /// The last index returns early.
        /// </summary>
        void downButton_Click(object sender, RoutedEventArgs e) {
            try {
                var oldSelectedIndex = listView1.SelectedIndex;
                if (oldSelectedIndex >= listView1.Items.Count - 1) {
                    return;
                }

                listView1.Items.Insert(oldSelectedIndex + 2, listView1.SelectedItem);
                listView1.Items.RemoveAt(oldSelectedIndex);
                listView1.SelectedIndex = oldSelectedIndex + 1;

                setDataChanged(true);
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(downButton_Click));
            }
        }

        void comboBox2_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                // The event can fire while the XAML is still loading, when these fields may not be
                // set yet; until all three exist, nothing is written back.
                if(textBox1 == null || comboBox2 == null || textBox3 == null) {
                    return;
                }
                RefreshListView(textBox1.Text, GetComboBox2Text(), textBox3.Text);
            }
            catch (Exception ex) {
                Log.Error(ex, "Unhandled exception at {Location}", nameof(comboBox2_SelectionChanged));
            }
        }

        /// <summary>
        /// Reads the Content of the selected ComboBoxItem, so the combo box items must be
        /// ComboBoxItem elements and one must be selected.
        /// </summary>
        string GetComboBox2Text() {
            return ((ComboBoxItem)comboBox2.SelectedItem).Content.ToString();
        }
    }
}
