/*
 * Drives the grain grid as a user would, for scripted UI checks, and builds the cell templates for
 * its columns. TypeIntoGrainCellAsync parses a cell spec, selects the row and column, raises text
 * input one character at a time, ends the edit in a way chosen by an environment variable, and
 * appends each observed step to _gridTypeTrace. The GrainViewBuilders methods each return a fresh
 * control tree whose bindings resolve against the row's data context, so one builder serves every
 * row.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace PelteTix.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// The spec has the form "index:field=text", so "2:Length=1.5" gives index 2, field "Length"
    /// and text "1.5". Specs that don't parse return without a trace entry, while specs that parse
    /// but can't be resolved add one.
    /// </summary>
    private async Task TypeIntoGrainCellAsync(string spec)
    {
        var matcher = new GrainCellMatcher();
        int colon = spec.IndexOf(':');
        int equals = spec.IndexOf('=');
        // A missing '=' gives -1, which is below any colon position, so specs without '=' are
        // rejected here as well.
        if (colon < 0 || equals < colon)
        {
            return;
        }
        if (!int.TryParse(spec.Substring(0, colon), out matcher.index))
        {
            return;
        }
        matcher.field = spec.Substring(colon + 1, equals - colon - 1).Trim();
        string editText = spec.Substring(equals + 1);
        // The row is the first one the matcher accepts, which is not necessarily the row at
        // position index.
        int index2 = _grainRows.ToList().FindIndex(matcher.MatchesRowIndex);
        DataGridColumn column = GrainGrid.Columns.FirstOrDefault(matcher.MatchesColumnTag);
        // Empty text is rejected because the first character is needed to open the editor below.
        if (index2 < 0 || column == null || editText.Length == 0)
        {
            _gridTypeTrace.Add($"'{spec}' -> unresolved (rowIdx={index2} column={((column == null) ? "null" : matcher.field)})");
            return;
        }
        GrainGrid.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        GrainGrid.SelectedIndex = index2;
        // The pauses let the grid apply the selection and the current column before typing starts.
        await Task.Delay(250);

        GrainGrid.CurrentColumn = column;
        await Task.Delay(250);

        _gridTypeTrace.Add($"'{spec}' -> selectedIndex={GrainGrid.SelectedIndex} " + $"currentColumn={GrainGrid.CurrentColumn?.Tag ?? "null"}");
        // Only the first character goes to the grid itself, and that keystroke is what opens the
        // cell editor.
        MainWindow.RaiseTextInput(GrainGrid, editText.Substring(0, 1));
        await Task.Delay(200);

        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        _gridTypeTrace.Add($"  after first keystroke: editing={_grainCellEditing} " + $"focused={focused?.GetType().Name ?? "null"} editorText='{(focused as TextBox)?.Text}' " + $"selection={(focused as TextBox)?.SelectionStart}..{(focused as TextBox)?.SelectionEnd}");
        // If focus did not move to a TextBox, the rest of the text is dropped and only the first
        // character is entered.
        if (focused is TextBox cell)
        {
            for (int j = 1; j < editText.Length; j++)
            {
                MainWindow.RaiseTextInput(cell, editText.Substring(j, 1));
            }
            _gridTypeTrace.Add("  editor text before ending edit: '" + cell.Text + "'");
        }
        // PELTETIX_UI_GRIDTYPEEND chooses how the edit ends. When it is unset or unknown,
        // CommitEdit is called.
        switch (Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDTYPEEND"))
        {
        case "rowchange":
            // Moving to another row ends the edit: row 0 moves to row 1, and any other row moves
            // to row 0.
            GrainGrid.SelectedIndex = ((index2 == 0) ? 1 : 0);
            break;

        case "focusout":
            ThroatDiaBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            break;

        case "enter":
            // Return goes to whatever holds focus, normally the open editor, and falls back to the
            // grid when nothing is focused.
            Interactive target = (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Interactive) ?? GrainGrid;
            target.RaiseEvent(new KeyEventArgs
            {
                RoutedEvent = InputElement.KeyDownEvent,
                Key = Key.Return,
                Source = target
            });
            break;

        default:
            GrainGrid.CommitEdit();
            break;
        }
        // This wait lets the committed value reach the bound editors before the trace reads
        // GrainLengthBox and CoreBox.
        await Task.Delay(300);

        _gridTypeTrace.Add($"  after ending edit: editing={_grainCellEditing} selectedIndex={GrainGrid.SelectedIndex} " + $"editorLength='{GrainLengthBox.Text}' editorCore='{CoreBox.Text}'");
    }

    private partial class GrainViewBuilders
    {
        /// <summary>
        /// The serviceProvider argument is not used. The index text is followed by a warning icon
        /// that appears only when HasGeometryError is true and shows GeometryError as its tooltip.
        /// </summary>
        public static object BuildStackPanel(IServiceProvider serviceProvider)
        {
            var root = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4.0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4.0, 0.0, 4.0, 0.0)
            };

            var textBlock = new TextBlock();
            root.Children.Add(textBlock);
            textBlock.Bind(TextBlock.TextProperty, new Binding("IndexText"));
            textBlock.VerticalAlignment = VerticalAlignment.Center;

            var path = new Avalonia.Controls.Shapes.Path();
            root.Children.Add(path);
            path.Classes.Add("geometryWarning");
            path.Bind(Visual.IsVisibleProperty, new Binding("HasGeometryError"));
            path.Bind(ToolTip.TipProperty, new Binding("GeometryError"));
            path.Data = Geometry.Parse("M8,0 L16,14 L0,14 Z M7.1,4.2 L8.9,4.2 L8.6,9.6 L7.4,9.6 Z M8,10.8 A1.1,1.1 0 1 1 7.99,10.8 Z");

            return root;
        }

        public static object BuildGrainEditorPanel(IServiceProvider serviceProvider)
        {
            var root = new Panel();

            var comboBox = new ComboBox();
            root.Children.Add(comboBox);
            comboBox.Classes.Add("gridCell");
            // The "!" negates the bound value, so the phantom row shows the prompt instead of the
            // combo box.
            comboBox.Bind(Visual.IsVisibleProperty, new Binding("!IsPhantom"));
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("TypeChoices"));
            comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Type") { Mode = BindingMode.TwoWay });
            comboBox.MinWidth = 96.0;

            var textBlock = new TextBlock();
            root.Children.Add(textBlock);
            textBlock.Classes.Add("phantomPrompt");
            textBlock.Bind(Visual.IsVisibleProperty, new Binding("IsPhantom"));
            textBlock.Text = "add a grain";

            return root;
        }

        /// <summary>
        /// The items are the strings "0", "1" and "2", so a selection shows only when Inhibited
        /// holds a value equal to one of them. Unlike the grain editor, a phantom row leaves this
        /// cell blank.
        /// </summary>
        public static object BuildDigitComboPanel(IServiceProvider serviceProvider)
        {
            var root = new Panel();

            var comboBox = new ComboBox();
            root.Children.Add(comboBox);
            comboBox.Classes.Add("gridCell");
            comboBox.Bind(Visual.IsVisibleProperty, new Binding("!IsPhantom"));
            comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Inhibited") { Mode = BindingMode.TwoWay });
            comboBox.MinWidth = 52.0;
            comboBox.Items.Add("0");
            comboBox.Items.Add("1");
            comboBox.Items.Add("2");

            return root;
        }
    }
}
